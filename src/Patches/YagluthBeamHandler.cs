/*
 * Turns Yagluth during its beam attack so the beam follows the nearest player, with a turn-speed
 * limit and a sine wobble. StartSession records one session per boss GameObject, storing its
 * original rotation and a timeout. LateTick then updates every session once per call, setting the
 * boss rotation each time. A session ends when the boss is null or dead, when the timeout passes,
 * or when TryEndSessionNow is called. Each of these paths puts the rotation back to what it was at
 * the start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 야글루스(Yagluth) 빔 공격 추적·흔들림 핸들러.
    ///
    ///   1) 추적: 프레임마다 현재 조준 방향을 타겟 방향으로
    ///      초당 최대 회전각(BeamTrackingRotSpeed) 제한을 두고 보간한다.
    ///
    ///   2) 흔들림: 보간된 조준 방향에 sin 진동(BeamWobbleAngle/BeamWobblePeriod)을 얹는다.
    ///
    ///   3) 안정성: 사망/소멸 또는 안전 타임아웃(바닐라 총 발사 시간 + 여분) 시
    ///      세션을 종료하고 원래 회전을 복원한다.
    /// </summary>
    internal static class YagluthBeamHandler
    {
        private const string PREFAB = "GoblinKing";
        private const float SafetyTimeoutBuffer = 1.5f; // 바닐라 버스트 총 딜레이 위에 더 할 여분.

        private static readonly Dictionary<int, Session> s_sessions =
            new Dictionary<int, Session>();

        // ---------------------------------------------------------------
        // LateUpdate (Postfix 페이즈)
        // ---------------------------------------------------------------
        public static void LateTick()
        {
            // Expired ids are collected and removed after the loop, because a Dictionary cannot be
            // changed while it is being enumerated.
            if (s_sessions.Count == 0) return;

            float now = Time.time;
            List<int> expired = null;

            foreach (KeyValuePair<int, Session> kv in s_sessions)
            {
                Session s = kv.Value;
                Character entry = s.Boss;

                string endReason = null;
                if (entry == null)
                    endReason = "dragon=null";
                else if (entry.IsDead())
                    endReason = "IsDead";
                else if (now - s.StartTime >= s.SafetyTimeout)
                    endReason = "안전타임아웃(버스트완료 신호 미도달)";

                if (endReason != null)
                {
                    FinishSession(s, endReason);
                    (expired ?? (expired = new List<int>())).Add(kv.Key);
                }
                else
                {
                    ComputeAndApplyAim(s, now);
                }
            }

            if (expired != null)
                foreach (int id in expired)
                    s_sessions.Remove(id);
        }

        /// <summary>
        /// Ends the session early and restores the rotation. Calling it for a boss that has no
        /// session does nothing.
        /// </summary>
        public static void TryEndSessionNow(Character boss, string reason)
        {
            if (boss == null) return;
            int id = boss.gameObject.GetInstanceID();
            if (!s_sessions.TryGetValue(id, out Session s)) return;
            FinishSession(s, reason);
            s_sessions.Remove(id);
        }

        private static void FinishSession(Session session, string reason)
        {
            // 원래 회전 복원.
            if (session.Boss != null)
                session.Boss.transform.rotation = session.OriginalRotation;
            Plugin.Log.LogInfo($"[GoblinKing:빔] 세션 종료 — 사유={reason}");
        }

        public static void StartSession(Character boss, float vanillaTotalFireTime)
        {
            // Only the owning client steers the boss, and a second call while a session is running
            // is ignored.
            if (!boss.IsOwner()) return;

            int id = boss.gameObject.GetInstanceID();
            if (s_sessions.ContainsKey(id)) return;

            Player target = FindClosestPlayer(boss.transform.position);
            if (target == null) return;

            // 빔 원점: 보스 위치 + 높이 오프셋. 초기 조준은 타겟의 수평 방향.
            Vector3 origin = boss.transform.position
                             + Vector3.up * YagluthConfig.BeamHeight.Value;

            Vector3 initialDir = target.transform.position - origin;
            initialDir.y = 0f;
            // If the target is almost directly above or below the origin, the flattened direction
            // is near zero, so the boss's current forward is used instead.
            if (initialDir.sqrMagnitude < 0.001f) initialDir = boss.transform.forward;
            initialDir.Normalize();

            s_sessions[id] = new Session
            {
                Boss     = boss,
                Origin   = origin,
                CurrentAimDir        = initialDir,
                Target               = target,
                OriginalRotation     = boss.transform.rotation,
                StartTime            = Time.time,
                // 바닐라 전체 발사 시간(최소 0.5초) + 여분.
                SafetyTimeout        = Mathf.Max(0.5f, vanillaTotalFireTime) + SafetyTimeoutBuffer,
            };

            Plugin.Log.LogInfo(
                $"[{PREFAB}:빔] 세션 시작 — 대상={target.GetPlayerName()}, 원점={origin:F1}, " +
                $"추적속도={YagluthConfig.BeamTrackingRotSpeed.Value}°/s, 흔들림={YagluthConfig.BeamWobbleAngle.Value}°/{YagluthConfig.BeamWobblePeriod.Value}s, " +
                $"안전타임아웃={vanillaTotalFireTime + SafetyTimeoutBuffer:F1}s");
        }

        private static void ComputeAndApplyAim(Session session, float now)
        {
            // 타겟이 없거나 사망했으면 가장 가까운 플레이어로 재지정.
            if (session.Target == null || session.Target.IsDead())
                session.Target = FindClosestPlayer(session.Origin);

            // --- A) 타겟 방향으로 회전속도 제한을 두고 보간 ---
            if (session.Target != null)
            {
                Vector3 desired = session.Target.transform.position - session.Origin;
                desired.y = 0f;
                if (desired.sqrMagnitude >= 0.001f)
                {
                    desired.Normalize();

                    // 초당 회전각 → 이번 프레임 최대 회전(라디안).
                    float maxStep = YagluthConfig.BeamTrackingRotSpeed.Value
                                    * Mathf.Deg2Rad
                                    * Time.deltaTime;

                    session.CurrentAimDir = Vector3
                        .RotateTowards(session.CurrentAimDir, desired, maxStep, 0f)
                        .normalized;
                }
            }

            // --- B) 보간된 조준 방향을 기반으로 미동 흔들림 추가 ---
            float wobbleTime = now - session.StartTime;
            float period     = Mathf.Max(0.05f, YagluthConfig.BeamWobblePeriod.Value);
            // For example, with a period of 2 s and an angle of 5°, the wobble at 0.5 s is
            // sin(π/2)·5 = 5°. The period is clamped to 0.05 s to avoid dividing by zero.
            float wobbleAngle = Mathf.Sin(wobbleTime / period * Mathf.PI * 2f)
                                * YagluthConfig.BeamWobbleAngle.Value;

            Vector3 finalDir = Quaternion.AngleAxis(wobbleAngle, Vector3.up)
                               * session.CurrentAimDir;

            // Boss is known to be non-null here, because LateTick ends any session whose boss is
            // null before it calls this method.
            session.Boss.transform.rotation = Quaternion.LookRotation(finalDir, Vector3.up);
        }

        private static Player FindClosestPlayer(Vector3 origin)
        {
            Player closest = null;
            float closestDist = float.MaxValue;
            // No range limit applies: any living player can be chosen.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, origin);
                if (d < closestDist) { closestDist = d; closest = p; }
            }
            return closest;
        }

        // ---------------------------------------------------------------
        // Session record
        // ---------------------------------------------------------------
        private sealed class Session
        {
            public Character Boss;

            /// <summary>
            /// Fixed when the session starts. Target directions and re-targeting distances are both
            /// measured from this point, even if the boss moves.
            /// </summary>
            public Vector3 Origin;

            /// <summary>
            /// A horizontal unit vector, kept between frames so the turn-speed limit builds up over
            /// time.
            /// </summary>
            public Vector3 CurrentAimDir;

            public Player Target;
            public Quaternion OriginalRotation;
            public float StartTime;

            /// <summary>바닐라 총 발사 시간 + 여분.</summary>
            public float SafetyTimeout;
        }
    }
}
