/*
 * A Harmony prefix and postfix on TeleportAbility.Setup record where an owned, living, non-player
 * SeekerQueen stands before the teleport. If she then moved at least MinTeleportDistance, they
 * spawn a nest at that starting point through SpawnNestAt. SpawnNestAt is the shared nest path: it
 * rejects dead or non-owned queens, debounces per queen, checks MaxNestCount against her live
 * nests, and logs what CreateNest returned. The same file holds QueenThornFrenzyCircleDriver, a
 * component that grows its transform from zero toward a maximum radius over a warning time and
 * then hands its GameObject to a callback.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Drives a warning circle in two phases: a short linear pop up to 15% of the maximum radius,
    /// then an ease-in growth to the full radius by _warnTime.
    /// </summary>
    internal sealed class QueenThornFrenzyCircleDriver : MonoBehaviour
    {
        private float _maxRadius;
        private float _warnTime;
        private float _popDuration;
        private float _elapsed;
        private System.Action<GameObject> _onComplete;

        public void Init(float maxRadius, float warnTime, float popDuration, System.Action<GameObject> onComplete)
        {
            _maxRadius = Mathf.Max(0.01f, maxRadius);
            _warnTime = Mathf.Max(0.05f, warnTime);
            // The pop phase is capped at half the warning time, so the growth phase keeps at least
            // the other half; for example warnTime 2 with popDuration 1.5 becomes 1.
            _popDuration = Mathf.Min(popDuration, _warnTime * 0.5f);
            _onComplete = onComplete;
            _elapsed = 0f;
            // Starts at zero size; the first Update sets the real scale.
            transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;

            // Once the warning time is reached, Update passes the GameObject to the callback
            // instead of scaling it.
            if (_elapsed >= _warnTime)
            {
                _onComplete?.Invoke(gameObject);
                return;
            }

            float radius;
            if (_popDuration > 0.001f && _elapsed < _popDuration)
            {
                float popT = _elapsed / _popDuration;
                radius = _maxRadius * 0.15f * popT;
            }
            else
            {
                // Example: maxRadius 10, warnTime 2, popDuration 0.3. At elapsed 1.15, growT =
                // 0.85 / 1.7 = 0.5, squared 0.25, so radius = 1.5 + 8.5 × 0.25 ≈ 3.6.
                float growT = Mathf.Clamp01((_elapsed - _popDuration) / Mathf.Max(0.001f, _warnTime - _popDuration));
                radius = Mathf.Lerp(_maxRadius * 0.15f, _maxRadius, growT * growT);
            }
            // The radius is used directly as a uniform scale factor.
            transform.localScale = Vector3.one * radius;
        }
    }

    // 퀸의 바닐라 텔레포트(터널링) 감지.
    [HarmonyPatch(typeof(TeleportAbility), nameof(TeleportAbility.Setup))]
    internal static class QueenTunnelPatch
    {
        private const string QueenPrefab = "SeekerQueen";

        /// <summary>
        /// Minimum gap between two nest spawns for the same queen, so a vanilla tunnel and a forced
        /// tunnel in the same second produce only one nest.
        /// </summary>
        private const float DebounceSeconds = 1f;

        /// <summary>
        /// Last nest-spawn time per queen. Only SpawnNestAt reads and writes it; ClearState removes
        /// the entry.
        /// </summary>
        private static readonly Dictionary<Character, float> s_lastTunnelTime = new Dictionary<Character, float>();

        public struct TeleportState
        {
            public bool ShouldCheck;
            public Character Owner;
            public Vector3 StartPos;
        }

        [HarmonyPrefix]
        public static void Prefix(Character owner, out TeleportState __state)
        {
            // Defaults to ShouldCheck = false, so the postfix does nothing for any teleport
            // filtered out below.
            __state = default;
            if (!QueenHiveConfig.Enabled.Value) return;
            if (owner == null || owner.IsDead()) return;
            if (owner.IsPlayer()) return;
            if (Utils.GetPrefabName(owner.gameObject) != QueenPrefab) return;
            if (!owner.IsOwner()) return;
            // The position is taken before Setup runs, that is, before the teleport moves the
            // queen.
            __state = new TeleportState { ShouldCheck = true, Owner = owner, StartPos = owner.transform.position };
        }

        [HarmonyPostfix]
        public static void Postfix(TeleportState __state)
        {
            if (!__state.ShouldCheck) return;
            Character queen = __state.Owner;
            if (queen == null || queen.IsDead()) return;

            float dist = Vector3.Distance(queen.transform.position, __state.StartPos);
            float minDist = QueenHiveConfig.MinTeleportDistance.Value;
            // A move shorter than the minimum is treated as a cancelled or targetless tunnel.
            if (dist < minDist)
            {
                DevLog.Info(
                    $"[퀸군단] 터널링 공격 감지됨 — 이동거리={dist:F1}m < 최소{minDist:F1}m, " +
                    $"대상 없음/취소로 판단해 둥지 생성 생략.");
                return;
            }

            DevLog.Info(
                $"[퀸군단] 터널링 이동 확인 — 시작={__state.StartPos:F1} → 도착={queen.transform.position:F1} " +
                $"(이동거리={dist:F1}m).");
            // The nest goes where the queen dug in, not where she surfaced.
            SpawnNestAt(queen, __state.StartPos, "바닐라 터널링 감지(TeleportAbility.Setup)");
        }

        // 바닐라 터널링·개발용 강제 터널링이 공통으로 쓰는 둥지 생성 경로.
        // 발동 사이클 디바운스 → 최대 유지 개수 가드 → CreateNest. __state 없이
        // 외부(강제 터널링 핸들러)에서도 호출 가능.
        internal static void SpawnNestAt(Character queen, Vector3 pos, string reason)
        {
            if (queen == null || queen.IsDead()) return;
            if (!queen.IsOwner()) return;

            float now = Time.time;
            if (s_lastTunnelTime.TryGetValue(queen, out float last) &&
                now - last < DebounceSeconds)
            {
                return;
            }
            // The timestamp is written before the cap check, so a spawn refused by the cap still
            // starts a new debounce window.
            s_lastTunnelTime[queen] = now;

            int cap = QueenHiveConfig.MaxNestCount.Value;
            // A cap of zero or less disables the limit.
            if (cap > 0)
            {
                int current = QueenHiveState.FindLiveNestsOf(queen.GetZDOID()).Count;
                if (current >= cap)
                {
                    DevLog.Info($"[퀸군단] {reason} — 둥지 {current}/{cap}개로 이미 최대, 새 둥지 생략.");
                    return;
                }
            }

            Character nest = QueenHiveNest.CreateNest(queen, pos);
            if (nest == null)
                Plugin.Log.LogError($"[퀸군단] {reason} — 둥지 생성 실패(위치={pos:F1}).");
            else
                DevLog.Info($"[퀸군단] {reason} — 둥지 생성 완료(위치={pos:F1}).");
        }

        internal static void ClearState(Character queen) => s_lastTunnelTime.Remove(queen);
    }
}
