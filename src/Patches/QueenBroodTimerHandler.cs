using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/*
 * 퀸 무리 소환 — 타이머 소환과 체력 구간 소환.
 * 서로 독립이라 어느 것이 꺼져도 나머지는 단독 동작한다.
 */

/// <summary>
/// 타이머 소환 — 설정 간격마다, 로컬 플레이어가 퀸 100m 안에 있으면 무리를 소환한다.
/// </summary>
internal static class QueenBroodTimerHandler
{
    private static float s_lastSummonTime = -999f;

    public static void Tick()
    {
        if (!QueenConfig.BroodTimerEnabled.Value) return;

        float interval = QueenConfig.BroodTimerInterval.Value;
        float now = Time.time;
        // Starting at -999 lets the first summon fire as soon as a queen is in range.
        if (now - s_lastSummonTime < interval) return;

        Character queen = FindQueen();
        if (queen == null || queen.IsDead()) return;
        if (Player.m_localPlayer == null) return;
        // Only clients within 100 m of the queen take part, so each nearby client runs this timer
        // on its own.
        if (Vector3.Distance(queen.transform.position, Player.m_localPlayer.transform.position) > 100f) return;

        // The timer restarts only on an actual summon, so coming back into range summons at once
        // if the interval has passed.
        s_lastSummonTime = now;
        QueenBroodSummonHelper.DoSummon(
                queen,
                QueenConfig.BroodTimerCount.Value,
                QueenConfig.BroodTimerLevel.Value,
                QueenConfig.BroodTimerScale.Value,
                QueenConfig.BroodTimerPrefab.Value,
                QueenConfig.BroodTimerVFX.Value,
                "");

        Plugin.Log.LogInfo($"[더 퀸:타이머 소환] {QueenConfig.BroodTimerPrefab.Value} x{QueenConfig.BroodTimerCount.Value}");
    }

    /// <summary>살아 있는 퀸을 찾는다(없으면 null).</summary>
    private static Character FindQueen()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "SeekerQueen")
                return c;
        }
        return null;
    }
}

/// <summary>
/// 체력 구간 소환 — 퀸이 피해를 받아 체력이 설정 비율 구간을 넘어 내려갈 때마다 무리를 소환한다.
/// </summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class QueenBroodHPSummonPatch
{
    private static readonly Dictionary<int, int> s_lastBucket = new Dictionary<int, int>();

    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        if (Utils.GetPrefabName(__instance.gameObject) != "SeekerQueen")
            return;

        if (!QueenConfig.BroodHPEnabled.Value) return;
        // Only the queen's owner counts buckets, so one peer summons per threshold.
        if (!__instance.IsOwner() || __instance.IsDead()) return;

        float max = __instance.GetMaxHealth();
        if (max <= 0f) return;

        if (__instance.GetHealth() <= 0f) return;

        float hpRatio = __instance.GetHealth() / max;
        float pct = hpRatio * 100f;

        float step = QueenConfig.BroodHPStep.Value;
        // E.g. step 25 with health at 60% gives bucket 2; falling to 20% gives bucket 0 and two
        // summons.
        int currentBucket = Mathf.FloorToInt(pct / step);

        // 처음 본 퀸은 현재 구간만 기록하고 넘어간다.
        int instanceId = __instance.GetInstanceID();
        // The first hit only records a baseline, so damage before any tracking never triggers a
        // summon.
        if (!s_lastBucket.TryGetValue(instanceId, out int lastBucket))
        {
            s_lastBucket[instanceId] = currentBucket;
            return;
        }

        // Healing raises the bucket, but the stored value stays lower, so re-crossing a healed
        // threshold does not summon again.
        if (currentBucket >= lastBucket) return;

        // 한 번에 여러 구간을 지나면 그 수만큼 소환한다.
        int newSteps = lastBucket - currentBucket;

        s_lastBucket[instanceId] = currentBucket;
        for (int i = 0; i < newSteps; i++)
        {
            QueenBroodSummonHelper.DoSummon(
                    __instance,
                    QueenConfig.BroodHPCount.Value,
                    QueenConfig.BroodHPLevel.Value,
                    QueenConfig.BroodHPScale.Value,
                    QueenConfig.BroodHPPrefab.Value,
                    QueenConfig.BroodHPVFX.Value,
                    QueenConfig.BroodHPMessage.Value);
        }

        Plugin.Log.LogInfo($"[더 퀸:HP 구간 소환] {QueenConfig.BroodHPPrefab.Value} x{QueenConfig.BroodHPCount.Value * newSteps}"
                           + $" ({pct:F0}% / {QueenConfig.BroodHPStep.Value:F0}%마다)");

    }

    /// <summary>
    /// 퀸 사망 시 구간 기록을 지운다.
    /// </summary>
    internal static void OnDeath(int instanceId) => s_lastBucket.Remove(instanceId);
}
