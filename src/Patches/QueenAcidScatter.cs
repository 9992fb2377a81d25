using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Queen ability "산성 흩뿌리기": once she is at or below its HP threshold and a player is near, every interval she lays
/// a random number of acid pools on the ground around her. The pools are her own spit-hit puddles, shown on every
/// peer, so <see cref="QueenAcidPoolZones"/> treats them as acid pools. Only the owner of the queen lays them.
/// </summary>
internal static class QueenAcidScatter
{
    private const string QueenPrefab = "SeekerQueen";
    /// <summary>A living player this close to the queen counts as near.</summary>
    private const float PlayerNearRange = 50f;
    /// <summary>A pool's life when its prefab's particle length cannot be measured.</summary>
    private const float FallbackPoolLifetime = 10f;
    /// <summary>
    /// <see cref="BossSummonHelper.TryPickSpawnPoint"/> keeps the body radius plus this buffer from the centre, so
    /// RadiusMin less the buffer is passed as the body radius.
    /// </summary>
    private const float SpawnPointBuffer = 1.5f;

    /// <summary>Per-queen time of the last scatter, so each queen scatters at most once per interval.</summary>
    private static readonly Dictionary<Character, float> s_lastScatter = new();

    public static void Tick()
    {
        if (!QueenAdditionsConfig.AcidScatterEnabled.Value) return;
        if (ZNetScene.instance == null) return;

        // Iterates a copy, so characters spawning or dying during the pass cannot change the list.
        foreach (Character ch in new List<Character>(Character.GetAllCharacters()))
        {
            if (ch == null || ch.IsDead()) continue;
            if (ch.IsPlayer()) continue;
            if (Utils.GetPrefabName(ch.gameObject) != QueenPrefab) continue;
            // Only the owner lays pools; the pools themselves reach every peer through the broadcast.
            if (!ch.IsOwner()) continue;

            float maxHealth = ch.GetMaxHealth();
            if (maxHealth <= 0f) continue;
            float hpPercent = ch.GetHealth() / maxHealth * 100f;
            if (!HPThresholdLatchState.HasReached(ch, "queen_acidscatter", hpPercent,
                    QueenAdditionsConfig.AcidScatterHPThreshold.Value)) continue;
            if (!IsPlayerNear(ch)) continue;

            float now = Time.time;
            // The first eligible frame scatters at once; after that, once per interval.
            if (s_lastScatter.TryGetValue(ch, out float last) && now - last < QueenAdditionsConfig.AcidScatterInterval.Value)
                continue;
            s_lastScatter[ch] = now;
            Scatter(ch, hpPercent);
        }
    }

    internal static void ResetForSceneUnload() => s_lastScatter.Clear();

    private static bool IsPlayerNear(Character queen)
    {
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, queen.transform.position) <= PlayerNearRange)
                return true;
        }
        return false;
    }

    private static void Scatter(Character queen, float hpPercent)
    {
        // Bounds are put in order, so a reversed config still works. The int Random.Range excludes its maximum.
        int countMin = Mathf.Min(QueenAdditionsConfig.AcidScatterCountMin.Value, QueenAdditionsConfig.AcidScatterCountMax.Value);
        int countMax = Mathf.Max(QueenAdditionsConfig.AcidScatterCountMin.Value, QueenAdditionsConfig.AcidScatterCountMax.Value);
        int count = Random.Range(countMin, countMax + 1);
        float radiusMin = Mathf.Min(QueenAdditionsConfig.AcidScatterRadiusMin.Value, QueenAdditionsConfig.AcidScatterRadiusMax.Value);
        float radiusMax = Mathf.Max(QueenAdditionsConfig.AcidScatterRadiusMin.Value, QueenAdditionsConfig.AcidScatterRadiusMax.Value);
        float size = QueenAdditionsConfig.AcidScatterSizeMultiplier.Value;
        // The pool's own life: the puddle effect's longest particle run.
        float lifetime = BossSummonHelper.GetEffectDuration(QueenAcidPoolZones.PoolPrefab, FallbackPoolLifetime);

        Vector3 center = queen.transform.position;
        int laid = 0;
        for (int i = 0; i < count; i++)
        {
            // A pool with no ground point found is skipped rather than dropped on the queen.
            if (!BossSummonHelper.TryPickSpawnPoint(center, radiusMin - SpawnPointBuffer, radiusMax, out Vector3 point))
                continue;
            BossVFXManager.PlayGlobalScaled(QueenAcidPoolZones.PoolPrefab, point, lifetime, size);
            laid++;
        }

        Plugin.Log.LogInfo(
            $"[퀸산성흩뿌리기] 발동 — 체력={hpPercent:F0}%, 웅덩이 {laid}/{count}개, 거리 {radiusMin:F1}~{radiusMax:F1}m, " +
            $"크기 x{size:F1}, 유지 {lifetime:F1}s.");
    }
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenAcidScatter_ZNetScene_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix() => QueenAcidScatter.ResetForSceneUnload();
}
