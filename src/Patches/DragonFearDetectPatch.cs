using System;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// 감전 상태이상이 적용될 때 지속시간과 실제 이동속도 보정을 로그로 남기는 패치.
/// </summary>
[HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
internal static class DragonFearShockAppliedLogPatch
{
    /// <summary>
    /// This runs for every status effect setup; only the shock effect gets past the hash check.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(StatusEffect __instance, Character character)
    {
        // 로그용 패치이므로 예외는 밖으로 내보내지 않고 Error 로그만 남깁니다.
        try
        {
            StatusEffect shockEffect = DragonFearShockStatusEffectSetup.Instance;
            if (shockEffect == null || __instance.NameHash() != shockEffect.NameHash()) return;

            // An effect that is not SE_Stats is logged as a 0% slow.
            float actualSlow = (__instance as SE_Stats)?.m_speedModifier ?? 0f;
            Plugin.Log.LogInfo(
                $"[Dragon:감전] '{character?.GetHoverName()}' 에게 감전 적용됨 — " +
                $"지속시간={__instance.m_ttl:F1}s, 실제 이동속도보정={actualSlow:P0}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(
                $"[BossAdd:피해경로 안전망] {nameof(DragonFearShockAppliedLogPatch)}.{nameof(Postfix)} — {e}");
        }
    }
}

/// <summary>
/// 드래곤의 attack_taunt 애니메이션 트리거를 감지해 공포 낙뢰 공격을 시작합니다.
/// </summary>
[HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
public static class DragonFearDetectPatch
{
    private static void Postfix(ZSyncAnimation __instance, string name)
    {
        // Only the taunt trigger starts the lightning attack.
        if (name != "attack_taunt") return;

        // The trigger can come from a child object, so the Character is searched for upward
        // through the parents.
        Character character = __instance.GetComponentInParent<Character>();
        if (character == null || Utils.GetPrefabName(character.gameObject) != "Dragon") return;

        DragonFearHandler.OnFear(character);
    }
}
