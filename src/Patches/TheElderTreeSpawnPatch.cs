/*
 * Makes the Elder, once its health falls to a configured percentage, spawn rings of trees around
 * nearby players over and over until its health rises again or it dies. A damage postfix starts
 * one spawn coroutine per boss instance and keeps a tracker so repeat hits don't start a second
 * loop. TheElderTreeSequence keeps every started coroutine, and CancelAll stops them and wipes the
 * trackers. CancelAll runs on the Elder's death, the local player's death and when the local
 * player is set, so that a later hit can start a fresh loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // ============================================
    // [더 엘더] 체력 구간에 따라
    // 플레이어 주변에 전나무를 반복 스폰하는 기능
    // ============================================

    // ---------- 타겟별 상태 추적 (static Dictionary — 필드 패치 아님) ----------
    internal class TheElderTreeTracker
    {
        /// <summary>
        /// IsRunning is what stops repeated damage from starting a second loop for the same boss.
        /// </summary>
        public bool IsRunning = false;
        public Coroutine SpawnCoroutine = null;
    }

    internal static class TheElderTreeState
    {
        // 여러 인스턴스 동시 보스 대비: InstanceID 기반 Dictionary
        private static readonly Dictionary<int, TheElderTreeTracker> s_map =
            new Dictionary<int, TheElderTreeTracker>();

        /// <summary>
        /// Keyed by the Character component's instance id. The first call for an id creates an idle
        /// tracker.
        /// </summary>
        public static TheElderTreeTracker GetOrCreate(int id)
        {
            if (!s_map.TryGetValue(id, out var t))
            {
                t = new TheElderTreeTracker();
                s_map[id] = t;
            }
            return t;
        }

        /// <summary>
        /// Flags are reset before the map is cleared, so a tracker reference that was already
        /// handed out also reads as not running.
        /// </summary>
        public static void ClearAll()
        {
            foreach (var kv in s_map)
            {
                kv.Value.IsRunning = false;
                kv.Value.SpawnCoroutine = null;
            }
            s_map.Clear();
        }
    }

    // ============================================
    // 발동 조건 감시 (Harmony Postfix)
    // ============================================
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class TheElderTreeTriggerPatch
    {
        private const string BossName = "gd_king";

        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // Runs after every RPC_Damage on any Character. The try/catch keeps an exception here
            // from escaping into the patched damage call.
            try
            {
                if (!TheElderConfig.TreeSpawnEnabled.Value) return;
                if (!IsElderOwner(__instance)) return;

                float maxHp = __instance.GetMaxHealth();
                if (maxHp <= 0f) return;
                // The check uses the health after this damage call. For example, 400 of 1000 gives
                // 40, which passes a threshold of 50.
                float currentHpPct = __instance.GetHealth() / maxHp * 100f;

                if (currentHpPct > TheElderConfig.TreeSpawnHealthThreshold.Value) return;

                var tracker = TheElderTreeState.GetOrCreate(__instance.GetInstanceID());
                // Once a loop is running, further hits do nothing until the loop ends or CancelAll
                // clears the tracker.
                if (tracker.IsRunning) return;

                Plugin.Log.LogInfo(
                    $"[Elder] 나무 스폰 루프 시작! 체력 {currentHpPct:F0}%");

                tracker.IsRunning = true;

                var co = Plugin.Instance.StartCoroutine(
                    TheElderTreeSequence.SpawnLoop(__instance, tracker));
                tracker.SpawnCoroutine = co;
                // Tracked in a shared list as well as the tracker, so CancelAll can stop it
                // without knowing which boss it belongs to.
                TheElderTreeSequence.Track(co);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] TheElderTreeTriggerPatch.Postfix — {e}");
            }
        }

        private static bool IsElderOwner(Character c)
        {
            if (c == null || c.IsDead()) return false;
            if (!c.IsOwner()) return false;
            return Utils.GetPrefabName(c.gameObject) == BossName;
        }
    }

    // ============================================
    // 보스 사망 시 코루틴 강제 중단 (Harmony Postfix)
    // ============================================
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class TheElderDeathCancelTreePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "gd_king") return;
            Plugin.Log.LogInfo("[Elder] 보스 사망 — 나무 스폰 루프 중단");
            TheElderTreeSequence.CancelAll();
        }
    }

    // ============================================
    // 로컬 플레이어 사망 시 코루틴 중단
    // 사망 시 먼저 중단 → 재진입 가능 상태를 보장한다.
    // ============================================
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelElderTreePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            if (!__instance.IsOwner()) return;
            TheElderTreeSequence.CancelAll();
        }
    }

    // ============================================
    // 로컬 플레이어 설정(리스폰) 시 코루틴 중단 — 재진입 가능하도록
    // ============================================
    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    public static class PlayerRespawnCancelElderTreePatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Clears all loops and trackers whenever the local player is set, which includes the
            // moment after a respawn.
            TheElderTreeSequence.CancelAll();
        }
    }

    // ============================================
    // 스폰 실행 로직
    // ============================================
    public static class TheElderTreeSequence
    {
        private static readonly List<Coroutine> s_active = new List<Coroutine>();

        public static void Track(Coroutine co)
        {
            if (co != null) s_active.Add(co);
        }

        public static void CancelAll()
        {
            // Stops every coroutine in the list, including ones that already finished, then
            // empties the list and the trackers so the next qualifying hit can start over.
            foreach (var co in s_active)
                if (co != null) Plugin.Instance.StopCoroutine(co);
            if (s_active.Count > 0)
                Plugin.Log.LogInfo($"[Elder] 나무 스폰 코루틴 취소 {s_active.Count}개");
            s_active.Clear();
            TheElderTreeState.ClearAll();
        }

        // --------------------------------------------------
        // SpawnLoop — 체력 임계값 이하인 동안 주기적으로 나무 스폰
        // --------------------------------------------------
        internal static IEnumerator SpawnLoop(Character elder, TheElderTreeTracker tracker)
        {
            // 첫 스폰 즉시 실행
            SpawnTreesAroundPlayers(elder);

            // Trees appear at once on start and then after every interval. The interval is read
            // again on each pass, so a config change applies from the next wait.
            while (true)
            {
                yield return new WaitForSeconds(TheElderConfig.TreeSpawnInterval.Value);

                if (elder == null || elder.IsDead())
                {
                    break;
                }

                if (ZNetScene.instance == null)
                {
                    break;
                }

                // 체력이 임계값을 넘으면 종료
                float maxHp = elder.GetMaxHealth();
                if (maxHp <= 0f) { break; }
                float hpPct = elder.GetHealth() / maxHp * 100f;

                // The loop ends when health rises back above the threshold. Heavy damage never
                // ends it; only healing, death or a cancel does.
                if (hpPct > TheElderConfig.TreeSpawnHealthThreshold.Value)
                {
                    break;
                }

                SpawnTreesAroundPlayers(elder);
            }

            // Clearing the flag at the end allows the next qualifying hit to start a new loop.
            tracker.IsRunning = false;
            tracker.SpawnCoroutine = null;
            Plugin.Log.LogInfo("[Elder] 나무 스폰 루프 종료");
        }

        private static void SpawnTreesAroundPlayers(Character elder)
        {
            if (ZNetScene.instance == null) return;
            string prefabName = TheElderConfig.TreePrefab.Value;
            if (string.IsNullOrEmpty(prefabName)) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning(
                    $"[Elder] 나무 프리팹 '{prefabName}' 없음 — " +
                    "Config의 TreePrefab 이름을 확인하세요");
                return;
            }

            float detectRange = TheElderConfig.TreePlayerDetectRange.Value;
            float radius = TheElderConfig.TreeSpawnRadius.Value;
            int count = TheElderConfig.TreeCount.Value;
            int total = 0;

            // Each living player within detectRange of the Elder gets their own ring. Players who
            // stand close together get overlapping rings.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(p.transform.position, elder.transform.position) > detectRange)
                    continue;

                int spawned = SpawnTreeCircle(prefab, p.transform.position, radius, count);
                total += spawned;

                Plugin.Log.LogInfo(
                    $"[Elder] '{p.GetPlayerName()}' 주변 나무 {count}그루 스폰 " +
                    $"(반경 {radius}m)");
            }

            // The total counts only trees whose Instantiate call succeeded.
            if (total > 0)
                Plugin.Log.LogInfo($"[Elder] 총 나무 {total}그루 스폰 완료");
        }

        // --------------------------------------------------
        // SpawnTreeCircle — 중심 주변 원형으로 나무 배치
        // --------------------------------------------------
        private static int SpawnTreeCircle(GameObject prefab, Vector3 center, float radius, int count)
        {
            int spawned = 0;
            // The trees are spread evenly around the ring. With count 4 the step is 90°, so i=1
            // gives sin 1 and cos 0 and places the tree at +radius on x. A count of zero or less
            // spawns nothing, because the loop body never runs.
            float angleStep = 360f / count;

            for (int i = 0; i < count; i++)
            {
                float angleRad = i * angleStep * Mathf.Deg2Rad;
                float x = center.x + Mathf.Sin(angleRad) * radius;
                float z = center.z + Mathf.Cos(angleRad) * radius;
                // The ring is centred on the player's position, and each tree is dropped onto the
                // ground below its own x and z.
                float y = GetGroundHeight(x, center.y, z);

                Vector3    pos = new Vector3(x, y, z);
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

                // A failed Instantiate is logged and skipped, so the remaining trees in the ring
                // still spawn.
                try
                {
                    UnityEngine.Object.Instantiate(prefab, pos, rot);
                    spawned++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[Elder] 나무 스폰 실패 (인덱스 {i}): {ex.Message}");
                }
            }

            return spawned;
        }

        /// <summary>
        /// Built once when the type is set up. Only the terrain, Default and static_solid layers
        /// count as ground.
        /// </summary>
        private static readonly int s_groundMask =
            LayerMask.GetMask("terrain", "Default", "static_solid");

        /// <summary>
        /// 타겟 플레이어 y위치 기준으로 상방 +100m 에서 하방 300m 레이캐스트.
        /// 레이캐스트 실패 시 타겟 y 자체로 폴백.
        /// </summary>
        private static float GetGroundHeight(float x, float fallbackY, float z)
        {
            // The ray starts 100 m above the player's height and reaches 300 m down, so it finds
            // ground from 100 m above to 200 m below the player.
            Vector3 rayStart = new Vector3(x, fallbackY + 100f, z);
            if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, 300f, s_groundMask))
                return hit.point.y;

            return fallbackY; // 레이 실패 시 타겟 높이로 폴백
        }
    }
}
