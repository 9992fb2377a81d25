/*
 * Turns a summon request into delayed spawns. Summon and SpecialSummon read and clamp config, then
 * StartDelayedSpawns picks ground points and starts one coroutine per monster. Each coroutine
 * plays a spawn effect, waits, and instantiates only if the boss is still alive. A per-prefab
 * pending counter rises as each coroutine starts and falls on every exit path, so Summon's cap
 * also counts monsters still waiting. Spawned monsters lose their drops and carry an owner marker
 * with the boss ZDOID, which the death cleanup reads.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BossSummonHelper
    {
        /// <summary>
        /// Radius in which existing characters of the summon prefab count toward the maximum.
        /// </summary>
        private const float NearRadius = 50f;

        private const string SpawnEffectName = "fx_summon_skeleton_spawn";

        private const float MinDistanceBuffer = 1.5f;
        private const int MaxPlacementAttempts = 8;

        private const float FallbackEffectDuration = 2f;

        private const float ShortRaycastUpOffset = 3f;
        private const float ShortRaycastRange = 10f;
        private const float MaxTerrainHeightDelta = 50f;

        /// <summary>
        /// These caches persist once filled; nothing in this class clears them.
        /// </summary>
        private static readonly Dictionary<string, float> s_effectDurationCache = new Dictionary<string, float>();

        private static readonly HashSet<string> s_structureLogged = new HashSet<string>();

        private static readonly Dictionary<string, int> s_pendingSpawns = new Dictionary<string, int>(System.StringComparer.Ordinal);

        internal static int GetPendingCount(string prefabName)
        {
            return s_pendingSpawns.TryGetValue(prefabName, out int n) ? n : 0;
        }

        /// <summary>
        /// An entry is removed at zero or below, so a missing key reads as 0 and no negative count
        /// is stored.
        /// </summary>
        private static void AddPending(string prefabName, int delta)
        {
            s_pendingSpawns.TryGetValue(prefabName, out int n);
            n += delta;
            if (n > 0) s_pendingSpawns[prefabName] = n;
            else s_pendingSpawns.Remove(prefabName);
        }

        /// <summary>
        /// Accepts only owned, living characters whose prefab has an enabled config.
        /// </summary>
        public static bool TryGetConfig(Character c, out BossConfig cfg)
        {
            cfg = null;
            if (!c.IsOwner() || c.IsDead()) return false;
            string prefab = Utils.GetPrefabName(c.gameObject);
            return BossSummonConfig.All.TryGetValue(prefab, out cfg) && cfg.Enabled.Value;
        }

        public static void Summon(Character boss, BossConfig cfg, string reason)
        {
            if (ZNetScene.instance == null) return;
            string prefab = cfg.SummonPrefab.Value;
            int count = Mathf.Max(1, cfg.SummonCount.Value);
            int level = Mathf.Clamp(cfg.SummonLevel.Value, 1, 5);
            int maxTotal = Mathf.Max(1, cfg.MaxTotalSummons.Value);

            // Nearby living monsters plus pending spawns for this prefab name, from any boss,
            // count toward the cap. With a max of 6, 3 nearby, 2 pending and a count of 3, this
            // gives 5, so only 1 spawns.
            int alreadyNear = CountNearby(boss.transform.position, prefab, NearRadius) + GetPendingCount(prefab);
            if (alreadyNear >= maxTotal)
            {
                Plugin.Log.LogInfo($"[BossSummon:{cfg.DisplayName}] 생략 - 최대 수 초과 ({alreadyNear}/{maxTotal}, 예정 소환 포함)");
                return;
            }
            int canSpawn = Mathf.Min(count, maxTotal - alreadyNear);

            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null)
            {
                Plugin.Log.LogError($"[BossSummon:{cfg.DisplayName}] 프리팹 '{prefab}' 없음");
                return;
            }
            StartDelayedSpawns(boss, cfg.DisplayName, p, prefab, canSpawn, level,
                cfg.UseCLLC.Value, cfg.SpawnRadius.Value, cfg.SpawnDelay.Value, 1f, reason);
        }

        /// <summary>
        /// Not limited by MaxTotalSummons, but its spawns still add to the pending count that
        /// Summon checks.
        /// </summary>
        public static void SpecialSummon(Character boss, BossConfig cfg)
        {
            if (ZNetScene.instance == null) return;
            string prefab = cfg.SpecialSummonPrefab.Value;
            int count = Mathf.Max(1, cfg.SpecialSummonCount.Value);
            int level = Mathf.Clamp(cfg.SpecialSummonLevel.Value, 1, 5);

            GameObject p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null)
            {
                Plugin.Log.LogError($"[BossSummon:{cfg.DisplayName}] 스페셜 프리팹 '{prefab}' 없음");
                return;
            }
            StartDelayedSpawns(boss, cfg.DisplayName, p, prefab, count, level,
                cfg.UseCLLC.Value, cfg.SpawnRadius.Value, cfg.SpawnDelay.Value, cfg.SpecialSummonVfxScale.Value, "스페셜 소환");
        }

        internal static void StartDelayedSpawns(Character boss, string displayName, GameObject prefab, string prefabName, int count, int level, bool useCLLC, float spawnRadiusCfg, float spawnDelayCfg, float vfxScale, string reason)
        {
            float radius = Mathf.Max(2f, spawnRadiusCfg);
            float bossRadius = boss.GetRadius();
            ZDOID bossId = boss.GetZDOID();
            float effectDuration = GetEffectDuration(SpawnEffectName, FallbackEffectDuration);
            // A non-negative configured delay overrides the measured effect length; a negative
            // value keeps the measured one.
            if (spawnDelayCfg >= 0f) effectDuration = spawnDelayCfg;

            int actual = 0;
            for (int i = 0; i < count; i++)
            {
                // If no point is found, the monster appears at the boss position.
                if (!TryPickSpawnPoint(boss.transform.position, bossRadius, radius, out Vector3 spawnPoint))
                {
                    Plugin.Log.LogWarning($"[BossSummon:{displayName}] 유효한 소환 위치를 찾지 못해 보스 위치로 대체(재시도 {MaxPlacementAttempts}회 소진)");
                    spawnPoint = boss.transform.position;
                }
                AddPending(prefabName, 1);
                // All points are chosen now from the boss's current position; later movement
                // doesn't change them.
                Plugin.Instance.StartCoroutine(DelayedSpawnRoutine(boss, bossId, prefab, prefabName, spawnPoint, effectDuration, level, useCLLC, displayName, vfxScale));
                actual++;
            }
            Plugin.Log.LogInfo($"[BossSummon:{displayName}] {prefabName} x{actual} (Lv.{level}) 예정 [{reason}] — " +
                $"등장 연출 재생 중(약 {effectDuration:F1}초 후 등장, 크기 x{vfxScale:F1})");
        }

        private static System.Collections.IEnumerator DelayedSpawnRoutine(Character boss, ZDOID bossId, GameObject prefab, string prefabName, Vector3 point, float duration, int level, bool useCLLC, string displayName, float vfxScale)
        {
            // The effect outlives the wait by half a second, so it is still playing when the
            // monster appears.
            BossVFXManager.PlayGlobalScaled(SpawnEffectName, point, duration + 0.5f, vfxScale);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                // The null check also catches a destroyed boss, because Unity objects compare
                // equal to null after destruction.
                if (boss == null || boss.IsDead())
                {
                    Plugin.Log.LogInfo($"[BossSummon:{displayName}] 등장 연출 중 보스 사망/소멸 — 이 소환 취소");
                    AddPending(prefabName, -1);
                    yield break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (boss == null || boss.IsDead())
            {
                Plugin.Log.LogInfo($"[BossSummon:{displayName}] 등장 연출 종료 직전 보스 사망/소멸 — 이 소환 취소");
                AddPending(prefabName, -1);
                yield break;
            }

            // The pending count is decremented even if SpawnMonster returns null.
            SpawnMonster(prefab, point, level, useCLLC, bossId);
            AddPending(prefabName, -1);
        }

        internal static bool TryPickSpawnPoint(Vector3 bossPos, float bossRadius, float spawnRadius, out Vector3 point)
        {
            // The minimum distance is capped at 90% of the spawn radius so the range stays valid.
            // With a boss radius of 5 and a spawn radius of 4, min(6.5, 3.6) gives 3.6.
            float minRange = Mathf.Min(bossRadius + MinDistanceBuffer, spawnRadius * 0.9f);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

            for (int attempt = 0; attempt < MaxPlacementAttempts; attempt++)
            {
                float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = Random.Range(minRange, spawnRadius);
                Vector3 tryXZ = bossPos + new Vector3(Mathf.Sin(angle) * dist, 0f, Mathf.Cos(angle) * dist);

                // The ray starts 3 m above the boss's height and runs 13 m down, so it only finds
                // surfaces within that band.
                Vector3 rayStart = new Vector3(tryXZ.x, bossPos.y + ShortRaycastUpOffset, tryXZ.z);
                if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit,
                        ShortRaycastUpOffset + ShortRaycastRange, mask))
                {
                    point = hit.point;
                    return true;
                }

                // Falls back to the zone's solid height. Points more than 50 m above or below the
                // boss, and points below water level minus 0.5, are rejected.
                if (ZoneSystem.instance == null) break;
                float groundY;
                if (!ZoneSystem.instance.GetSolidHeight(tryXZ, out groundY, 1000)) continue;
                if (Mathf.Abs(groundY - bossPos.y) > MaxTerrainHeightDelta) continue;
                if (ZNet.instance != null && groundY < ZoneSystem.instance.m_waterLevel - 0.5f) continue;
                point = new Vector3(tryXZ.x, groundY, tryXZ.z);
                return true;
            }

            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Takes the maximum over all particle systems of main duration plus start lifetime, using
        /// the larger constant in TwoConstants mode. Duration 1.0 with lifetime 0.8–1.5 gives 2.5.
        /// A missing prefab or a zero result keeps the fallback, which is cached too, so there is
        /// no retry.
        /// </summary>
        internal static float GetEffectDuration(string vfxName, float fallback)
        {
            if (s_effectDurationCache.TryGetValue(vfxName, out float cached)) return cached;

            float duration = fallback;
            GameObject prefab = ZNetScene.instance?.GetPrefab(vfxName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[BossSummon] '{vfxName}' 프리팹을 찾을 수 없어 기본값({fallback:F1}s)으로 대체");
                s_effectDurationCache[vfxName] = duration;
                return duration;
            }

            float measured = 0f;
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            System.Text.StringBuilder logSb = new System.Text.StringBuilder();
            foreach (ParticleSystem ps in systems)
            {
                ParticleSystem.MainModule main = ps.main;
                float life = main.startLifetime.mode == ParticleSystemCurveMode.TwoConstants
                    ? Mathf.Max(main.startLifetime.constantMin, main.startLifetime.constantMax)
                    : main.startLifetime.constant;
                float effective = main.duration + life;
                measured = Mathf.Max(measured, effective);

                // Structure details are gathered only until the name's first log.
                if (!s_structureLogged.Contains(vfxName))
                {
                    logSb.Append($"[{ps.gameObject.name}] duration={main.duration:F2}, lifetime={life:F2}, " +
                        $"localPos={ps.transform.localPosition}, simSpace={main.simulationSpace} / ");
                }
            }

            if (measured > 0f) duration = measured;
            if (s_structureLogged.Add(vfxName))
            {
                DevLog.Info($"[BossSummon] '{vfxName}' 구조 실측(파티클 {systems.Length}개) — {logSb} " +
                    $"측정된 재생 길이={duration:F2}초(-1 자동설정 시 이 값 사용)");
            }

            s_effectDurationCache[vfxName] = duration;
            return duration;
        }

        internal static Character SpawnMonster(GameObject prefab, Vector3 pos, int level, bool useCLLC, ZDOID bossId)
        {
            GameObject obj = Object.Instantiate(prefab, pos, Quaternion.identity);
            if (obj == null) return null;
            Character c = obj.GetComponent<Character>();
            if (c == null) return null;

            // Levels go through the CreatureLevel component when CLLC is enabled, and through
            // SetLevel otherwise.
            if (useCLLC)
                ApplyCLLCLevel(obj, c, level);
            else
                c.SetLevel(level);

            ClearDrops(obj);

            CommonSummonMarker.MarkOwner(obj, bossId);
            // Reads the marker back to confirm it; a failed confirmation is only logged, and the
            // monster is still returned.
            bool ownerMarked = CommonSummonMarker.TryGetOwner(c, out ZDOID confirmedOwner) && confirmedOwner == bossId;
            if (!ownerMarked)
            {
                Plugin.Log.LogWarning($"[BossSummon] 소환 몬스터 '{prefab.name}' 소속 표식 부여 실패 — 보스 사망 시 정리 대상에서 누락됨");
            }

            return c;
        }

        internal static void ClearDrops(GameObject obj)
        {
            CharacterDrop cd = obj.GetComponent<CharacterDrop>();
            if (cd == null) return;
            cd.m_drops.Clear();
        }

        private static void ApplyCLLCLevel(GameObject obj, Character c, int level)
        {
            // Looks up a component by the type name CreatureLevel and sets its Level property by
            // reflection. If either is missing, it falls back to SetLevel.
            Component cllc = obj.GetComponent("CreatureLevel");
            if (cllc != null)
            {
                var prop = cllc.GetType().GetProperty("Level");
                if (prop != null)
                {
                    prop.SetValue(cllc, level);
                    return;
                }
            }
            c.SetLevel(level);
        }

        /// <summary>
        /// Counts living characters of the prefab within the radius, inclusive, whether or not they
        /// carry a summon marker.
        /// </summary>
        private static int CountNearby(Vector3 center, string prefabName, float radius)
        {
            int n = 0;
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != prefabName) continue;
                if (Vector3.Distance(c.transform.position, center) <= radius) n++;
            }
            return n;
        }
    }
}
