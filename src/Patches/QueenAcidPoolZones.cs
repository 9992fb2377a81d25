using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Makes the Queen's acid pools (her spit-hit puddles, and the ones <see cref="QueenAcidScatter"/> lays) hurt the
/// local player standing in them, once the nearest living queen is at or below the acid-pool HP threshold. Each pool
/// is a circle; pools closer than the merge distance form one zone, and each zone hits at most once per tick
/// interval. Runs on every client for its own player.
/// </summary>
internal static class QueenAcidPoolZones
{
    private const string QueenPrefab = "SeekerQueen";
    /// <summary>The puddle prefab; <see cref="QueenAcidScatter"/> lays the same one.</summary>
    internal const string PoolPrefab = "SeekerQueen_spithit";
    /// <summary>A pool's radius at scale 1; a scaled pool (Acid Scatter's size multiplier) grows with its scale.</summary>
    private const float PoolBaseRadius = 1.5f;
    /// <summary>Looking for new pools walks every object, so it runs four times a second, not every frame.</summary>
    private const float ScanInterval = 0.25f;
    /// <summary>Keeps a player on a ledge well above or below a pool out of it.</summary>
    private const float HeightTolerance = 2f;

    private sealed class Pool
    {
        public GameObject Go;
        public Vector3 Pos;
        public float Radius;
        /// <summary>Set from the duration override; infinity means the pool lives as long as its object.</summary>
        public float ExpireTime;

        public bool IsAlive(float now) => float.IsPositiveInfinity(ExpireTime) ? Go != null : now < ExpireTime;
    }

    private sealed class Zone
    {
        public readonly List<Pool> Pools = new();
        public float NextHitTime;
    }

    private static readonly List<Zone> s_zones = new();
    /// <summary>Every pool object already turned into a zone, so one whose override ran out is not taken again.</summary>
    private static readonly HashSet<GameObject> s_seen = new();
    private static float s_nextScan;

    public static void Tick()
    {
        if (!QueenAdditionsConfig.AcidPoolEnabled.Value) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || ZNetScene.instance == null) return;

        Character queen = FindNearestLivingQueen(player.transform.position);
        if (queen == null) return;
        float maxHealth = queen.GetMaxHealth();
        if (maxHealth <= 0f) return;
        float hpPercent = queen.GetHealth() / maxHealth * 100f;
        if (!HPThresholdLatchState.HasReached(queen, "queen_acidpool", hpPercent,
                QueenAdditionsConfig.AcidPoolHPThreshold.Value)) return;

        float now = Time.time;
        if (now >= s_nextScan)
        {
            s_nextScan = now + ScanInterval;
            ScanForPools(now);
        }

        // Drops dead pools, then zones left with none.
        foreach (Zone zone in s_zones) zone.Pools.RemoveAll(p => !p.IsAlive(now));
        s_zones.RemoveAll(z => z.Pools.Count == 0);

        Vector3 feet = player.transform.position;
        bool inside = false;
        foreach (Zone zone in s_zones)
        {
            Pool pool = FindPoolAt(zone, feet);
            if (pool == null) continue;
            inside = true;
            if (now < zone.NextHitTime) continue;
            zone.NextHitTime = now + QueenAdditionsConfig.AcidPoolTickInterval.Value;
            HitPlayer(player, queen, pool);
        }

        // The mark lives only 1.5 s, so it is refreshed on every frame spent in a pool and runs out soon after.
        StatusEffect mark = QueenAcidPoolMarkEffectSetup.Instance;
        if (inside && mark != null) player.GetSEMan().AddStatusEffect(mark, resetTime: true);
    }

    internal static void ResetForSceneUnload()
    {
        s_zones.Clear();
        s_seen.Clear();
        s_nextScan = 0f;
    }

    private static Character FindNearestLivingQueen(Vector3 from)
    {
        Character nearest = null;
        float best = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || Utils.GetPrefabName(c.gameObject) != QueenPrefab) continue;
            float d = Vector3.Distance(from, c.transform.position);
            if (d >= best) continue;
            best = d;
            nearest = c;
        }
        return nearest;
    }

    /// <summary>
    /// Turns each pool object not seen before into a zone, or adds it to every zone it lies closer than the merge
    /// distance to, which then become one.
    /// </summary>
    private static void ScanForPools(float now)
    {
        s_seen.RemoveWhere(go => go == null);
        float duration = QueenAdditionsConfig.AcidPoolDurationOverride.Value;
        float mergeDistance = QueenAdditionsConfig.AcidPoolMergeDistance.Value;
        int found = 0;
        foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
        {
            if (Utils.GetPrefabName(go) != PoolPrefab || !s_seen.Add(go)) continue;
            var pool = new Pool
            {
                Go = go,
                Pos = go.transform.position,
                Radius = PoolBaseRadius * go.transform.localScale.x * QueenAdditionsConfig.AcidPoolRadiusMultiplier.Value,
                ExpireTime = duration > 0f ? now + duration : float.PositiveInfinity,
            };

            Zone target = null;
            for (int i = s_zones.Count - 1; i >= 0; i--)
            {
                Zone zone = s_zones[i];
                if (!zone.Pools.Exists(p => HorizontalDistance(p.Pos, pool.Pos) < mergeDistance)) continue;
                if (target == null)
                {
                    target = zone;
                    continue;
                }
                // The new pool bridges two zones: they become one, keeping the later of their next hits.
                target.Pools.AddRange(zone.Pools);
                target.NextHitTime = Mathf.Max(target.NextHitTime, zone.NextHitTime);
                s_zones.RemoveAt(i);
            }
            if (target == null)
            {
                target = new Zone();
                s_zones.Add(target);
            }
            target.Pools.Add(pool);
            found++;
        }

        if (found > 0)
            DevLog.Info($"[퀸산성웅덩이] 새 웅덩이 {found}개 감지 — 피해 구역 {s_zones.Count}개.");
    }

    private static Pool FindPoolAt(Zone zone, Vector3 feet)
    {
        foreach (Pool pool in zone.Pools)
        {
            if (HorizontalDistance(pool.Pos, feet) <= pool.Radius && Mathf.Abs(feet.y - pool.Pos.y) <= HeightTolerance)
                return pool;
        }
        return null;
    }

    private static float HorizontalDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private static void HitPlayer(Player player, Character queen, Pool pool)
    {
        float damage = QueenAdditionsConfig.AcidPoolTickDamage.Value;
        SimpleDamageType damageType = QueenAdditionsConfig.AcidPoolDamageType.Value;

        Vector3 dir = player.transform.position - pool.Pos;
        dir.y = 0f;
        // A player on the pool's centre still gets a direction instead of a zero vector.
        dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;

        var hit = new HitData();
        SimpleDamageTypeExtensions.ApplyTo(damageType, ref hit.m_damage, damage);
        hit.m_blockable = true;
        hit.m_dodgeable = true;
        hit.m_pushForce = 0f;
        hit.m_point = player.transform.position;
        hit.m_dir = dir;
        hit.m_staggerMultiplier = 1f;
        hit.SetAttacker(queen);

        float healthBefore = player.GetHealth();
        player.Damage(hit);
        DevLog.Info($"[퀸산성웅덩이] 피해 — 설정 피해={damage:F1}({damageType}), " +
                    $"체력 {healthBefore:F1} → {player.GetHealth():F1}, 웅덩이 반경={pool.Radius:F1}m.");
    }
}

[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
internal static class QueenAcidPoolZones_ZNetScene_OnDestroy_Patch
{
    [HarmonyPostfix]
    public static void Postfix() => QueenAcidPoolZones.ResetForSceneUnload();
}
