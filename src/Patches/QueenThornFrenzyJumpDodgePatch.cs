using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Jumping dodges the thorn: a hit carrying <see cref="QueenThornFrenzyPierceFootStatusEffectSetup.Instance"/>'s
/// name hash against a `Player` who is not on the ground has its damage, push force, stagger multiplier and status
/// effect cleared before `RPC_Damage` applies it, and the dodge is reported to the queen's owner.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class QueenThornFrenzyJumpDodgePatch
{
    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        // An exception here must not break the game's damage path, so it is logged and the hit
        // goes on unchanged.
        try
        {
            if (hit == null) return;

            StatusEffect? pierceFoot = QueenThornFrenzyPierceFootStatusEffectSetup.Instance;
            if (pierceFoot == null || hit.m_statusEffectHash != pierceFoot.NameHash()) return;

            if (__instance is not Player player) return;
            // Only a player off the ground dodges. The check runs where RPC_Damage runs, on the
            // client that handles that player's damage.
            if (player.IsOnGround()) return;

            // Every effect of the hit is cleared before RPC_Damage applies it. Clearing the status
            // hash also keeps the pierce-foot effect from being applied.
            hit.m_damage = default;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;
            // `QueenThornFrenzy.SpikeDamageRoutine` sets the queen as the attacker on every hit it builds.
            Character? attacker = hit.GetAttacker();
            if (attacker != null) QueenThornFrenzyDodgeTally.ReportDodge(attacker);

            Plugin.Log.LogInfo(
                $"[퀸가시난무] 점프로 피함 — 대상={player.GetPlayerName()}(공중 상태, 피해·경직·넉백·발등 관통 전부 취소).");
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenThornFrenzyJumpDodgePatch.Prefix — {ex}");
        }
    }
}
