/*
 * Replaces a grounded dragon's vanilla breath with a multi-hit cone. When Attack.DoMeleeAttack
 * plays attack_breath for a non-flying Dragon, the prefix arms a per-dragon gate that zeroes that
 * dragon's hits in Character.Damage and starts an owner-only session keyed by instance ID; the
 * postfix disarms the gate. Each Tick call advances every session, rescanning the cone at a fixed
 * interval until the dragon is gone, dead, flying or past the duration, with push force only on
 * the first tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 지상 브레스 다단히트 핸들러.
    /// GroundBreathDuration 동안 GroundBreathTickInterval 간격으로 콘 재스캔 후 FROST+BLUNT 히트를 준다.
    /// 매 틱 용의 전방을 새로 산출하므로 용이 방향을 바꾸면 히트 방향이 따라간다.
    /// 밀어내기는 첫 틱에만 적용된다.
    /// </summary>
    internal static class DragonGroundBreathHandler
    {
        /// <summary>
        /// Keyed by GameObject instance ID, so each dragon has at most one running session;
        /// StartSession refuses a key that is already present.
        /// </summary>
        private static readonly Dictionary<int, Session> s_activeSessions = new Dictionary<int, Session>();
        private static readonly HashSet<Attack> s_loggedOriginalDamage = new HashSet<Attack>();
        private static readonly FieldInfo s_weaponField = AccessTools.Field(typeof(Attack), "m_weapon");

        private sealed class Session
        {
            public Character Dragon;
            /// <summary>
            /// Time.time when the next scan is due; starting at the session's start time makes the
            /// first scan fire on the first Tick after StartSession.
            /// </summary>
            public float NextTick;
            /// <summary>
            /// True only until the first DoTickHit completes, which limits push force to the
            /// opening hit.
            /// </summary>
            public bool FirstTick;
            public float StartTime;
            public int TickCount;
            public int TotalHits;            // 틱 합산 명중 횟수
            /// <summary>
            /// Uses the configured values, not damage after armor or blocking; e.g. frost 20 plus
            /// blunt 10 hitting two players on three ticks sums to 180.
            /// </summary>
            public float TotalDamageAttempted; // 명중마다 설정 FROST+BLUNT 합산
        }

        /// <summary>
        /// 모든 Dragon 인스턴스의 지상 브레스 세션을 진행·만료 처리.
        /// </summary>
        public static void Tick()
        {
            if (s_activeSessions.Count == 0) return;
            float now = Time.time;
            // Created only when a session ends; removals wait until after the loop because
            // changing a Dictionary while enumerating it throws.
            List<int> toRemove = null;

            foreach (KeyValuePair<int, Session> kv in s_activeSessions)
            {
                Session s = kv.Value;
                Character dragon = s.Dragon;

                // 종료 조건: 용 소멸·사망·비행 전환·지속시간 만료
                string terminateReason = null;
                // The null check comes first so later calls on dragon do not run on a missing
                // object; with a 3 s duration and a start at 10.0, the session ends on the first
                // Tick at or after 13.0.
                if (dragon == null) terminateReason = "dragon=null";
                else if (dragon.IsDead()) terminateReason = "IsDead";
                else if (dragon.IsFlying()) terminateReason = "IsFlying";
                else if (now - s.StartTime >= ModerConfig.GroundBreathDuration.Value) terminateReason = "DurationExpired";

                if (terminateReason != null)
                {
                    float durationActual = now - s.StartTime;
                    Plugin.Log.LogInfo("[Dragon:지상브레스] 세션 종료 — 사유=" + terminateReason + ", "
                        + "틱 " + s.TickCount + "회 적용, 명중 " + s.TotalHits + "회, "
                        + "시도 데미지 합계 " + s.TotalDamageAttempted.ToString("F0") + ", "
                        + "경과=" + durationActual.ToString("F2") + "s");
                    (toRemove ?? (toRemove = new List<int>())).Add(kv.Key);
                    continue;
                }

                // 틱 도달 시 히트 판정 수행
                if (now < s.NextTick) continue;

                DoTickHit(dragon, s);
                s.TickCount++;
                s.FirstTick = false;
                // Scheduled from now rather than from the previous NextTick, so late frames push
                // later ticks back instead of catching up; with interval 0.5 and duration 3, ticks
                // land near 0, 0.5 … 2.5 s, at most six, because expiry is checked before the
                // tick.
                s.NextTick = now + ModerConfig.GroundBreathTickInterval.Value;
            }

            if (toRemove != null)
            {
                foreach (int id in toRemove) s_activeSessions.Remove(id);
            }
        }

        /// <summary>
        /// 소유자 측 지상 브레스 세션 등록. 같은 용의 세션이 이미 있으면 중복 등록하지 않는다.
        /// </summary>
        public static void StartSession(Character dragon)
        {
            // 소유자만 세션을 구동
            if (!dragon.IsOwner()) return;
            int id = dragon.gameObject.GetInstanceID();
            // A breath that starts while a session is still running neither restarts its timer nor
            // restores the first-tick push.
            if (s_activeSessions.ContainsKey(id)) return;

            s_activeSessions[id] = new Session
            {
                Dragon = dragon,
                NextTick = Time.time,
                FirstTick = true,
                StartTime = Time.time,
                TickCount = 0,
                TotalHits = 0,
                TotalDamageAttempted = 0f
            };
            Plugin.Log.LogInfo("[Dragon:지상브레스] 다단히트 세션 시작 (범위=" + ModerConfig.GroundBreathRange.Value + "m / "
                + "각도=" + ModerConfig.GroundBreathAngle.Value + "° / 틱간격=" + ModerConfig.GroundBreathTickInterval.Value + "s / "
                + "지속시간=" + ModerConfig.GroundBreathDuration.Value + "s / 매 틱 방향 갱신)");
        }

        /// <summary>
        /// 공격 인스턴스마다 1회, 원본 무기 데미지(레벨/스킬 배율 적용 전)를 로그로 남긴다.
        /// </summary>
        public static void LogOriginalDamageOnce(Attack attack)
        {
            if (!s_loggedOriginalDamage.Add(attack)) return;

            ItemDrop.ItemData weapon = s_weaponField?.GetValue(attack) as ItemDrop.ItemData;
            if (weapon == null)
            {
                Plugin.Log.LogInfo("[지상브레스:원본데미지] m_weapon 접근 실패 — 확인 불가");
                return;
            }

            float totalDamage = weapon.GetDamage().GetTotalDamage();
            Plugin.Log.LogInfo("[지상브레스:원본데미지] vanilla 단발 기준 데미지(레벨/스킬 배율 적용 전) = " + totalDamage.ToString("F1"));
        }

        /// <summary>
        /// 1틱 히트 판정. 매 틱 용 전방을 새로 산출(방향 추적) 후 콘 스캔 → 플레이어별 Damage 호출.
        /// </summary>
        private static void DoTickHit(Character dragon, Session session)
        {
            // Read before the scan, because Tick clears FirstTick only after this method returns.
            bool firstTick = session.FirstTick;

            // ── 발동 지점 + 전방 재산출 ──
            Vector3 origin = dragon.transform.position + Vector3.up * ModerConfig.GroundBreathHeight.Value;
            Vector3 forward = dragon.transform.forward;
            forward.y = 0f;
            // Forward is flattened to the horizontal plane; if the dragon faces almost straight up
            // or down, the flattened vector is near zero, so the raw forward is used instead of
            // normalizing it.
            if (forward.sqrMagnitude < 0.001f) forward = dragon.transform.forward;
            else forward.Normalize();

            // ── 콘 스캔 (플레이어만 대상) ──
            float range = ModerConfig.GroundBreathRange.Value;
            // Half of the configured arc on each side of forward: an angle of 90 accepts players
            // within 45 degrees left or right.
            float halfAngle = ModerConfig.GroundBreathAngle.Value * 0.5f;

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;

                Vector3 diff = p.transform.position - origin;
                float dist = diff.magnitude;
                // Range uses the 3D distance from the raised origin, so height eats into reach:
                // with range 10, a player 8 m ahead and 7 m below is about 10.6 m away and is
                // missed.
                if (dist > range) continue; // 직선거리 판정

                Vector3 horizDiff = diff;
                horizDiff.y = 0f;
                // A player straight above or below the origin has no horizontal direction to
                // measure, so they are skipped.
                if (horizDiff.sqrMagnitude < 0.001f) continue;

                float angleDeg = Vector3.Angle(forward, horizDiff.normalized);
                if (angleDeg > halfAngle) continue;

                // ── 즉발 데미지 (플레이어당 틱당 1회) ──
                HitData hit = new HitData();
                hit.m_damage.m_frost = ModerConfig.GroundBreathDamageFrost.Value;
                hit.m_damage.m_blunt = ModerConfig.GroundBreathDamageBlunt.Value;
                // Unlike the angle test, the hit direction keeps the vertical part of the offset.
                hit.m_dir = diff.normalized;
                hit.m_point = p.transform.position + Vector3.up;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_hitType = HitData.HitType.EnemyHit;
                hit.m_staggerMultiplier = ModerConfig.GroundBreathStaggerMult.Value;
                hit.m_pushForce = firstTick ? ModerConfig.GroundBreathPushForce.Value : 0f;
                hit.SetAttacker(dragon);
                p.Damage(hit);

                session.TotalHits++;
                session.TotalDamageAttempted += ModerConfig.GroundBreathDamageFrost.Value + ModerConfig.GroundBreathDamageBlunt.Value;
            }
        }
    }

    /// <summary>
    /// Character.Damage Prefix: 게이트가 무장된 용이 공격자인 피해를 0으로 만든다.
    /// 게이트는 지상 브레스의 바닐라 DoMeleeAttack 실행 동안에만 무장되므로
    /// 바닐라 원본 브레스 판정의 피해만 무효화되고, 그 외 호출은 변경 없음.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class DragonGroundBreathDamageNullifyPatch
    {
        /// <summary>
        /// Instance IDs of dragons whose outgoing hits are currently zeroed; being a set, repeated
        /// Arm calls are harmless and one Disarm clears the ID.
        /// </summary>
        private static readonly HashSet<int> s_armed = new HashSet<int>();

        public static void Arm(int dragonId) { s_armed.Add(dragonId); }
        public static void Disarm(int dragonId) { s_armed.Remove(dragonId); }

        [HarmonyPrefix]
        public static void Prefix(HitData hit)
        {
            try
            {
                if (s_armed.Count == 0 || hit == null) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null) return;
                // Matching is by the attacker's instance ID, so any hit from an armed dragon is
                // zeroed, whatever produced it.
                if (!s_armed.Contains(attacker.gameObject.GetInstanceID())) return;

                // Every listed damage type plus push and stagger is cleared, while the call itself
                // continues into Character.Damage.
                hit.m_damage.m_damage = 0f;
                hit.m_damage.m_blunt = 0f;
                hit.m_damage.m_slash = 0f;
                hit.m_damage.m_pierce = 0f;
                hit.m_damage.m_chop = 0f;
                hit.m_damage.m_pickaxe = 0f;
                hit.m_damage.m_fire = 0f;
                hit.m_damage.m_frost = 0f;
                hit.m_damage.m_lightning = 0f;
                hit.m_damage.m_poison = 0f;
                hit.m_damage.m_spirit = 0f;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed so the damage call still proceeds.
                Plugin.Log.LogError("[BossAdd:피해경로 안전망] DragonGroundBreathDamageNullifyPatch.Prefix — " + e);
            }
        }
    }

    /// <summary>
    /// Attack.DoMeleeAttack 접두·후위: 지상의 용이 attack_breath를 쓸 때
    /// 실행 동안 피해 무효화 게이트를 무장하고 다단히트 세션을 시작한다.
    /// 후위에서 게이트를 해제한다.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class DragonGroundBreathInterceptPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private const string GroundBreathAnimation = "attack_breath";

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            // Zero means nothing was armed; Postfix receives this value through Harmony's __state
            // and disarms only when it is nonzero.
            __state = 0;

            if (!ModerConfig.GroundBreathEnabled.Value) return;

            Character character = s_charField?.GetValue(__instance) as Character;
            if (character == null) return;
            if (Utils.GetPrefabName(character.gameObject) != "Dragon") return;
            if (character.IsFlying()) return; // 지상 브레스만

            if (__instance.m_attackAnimation != GroundBreathAnimation) return;

            DragonGroundBreathHandler.LogOriginalDamageOnce(__instance);
            int dragonId = character.gameObject.GetInstanceID();
            // Handing the ID to Postfix ties the disarm to the same dragon that was armed here.
            __state = dragonId;
            DragonGroundBreathDamageNullifyPatch.Arm(dragonId);
            // The gate is armed on every peer that runs this prefix, but StartSession returns
            // early unless this peer owns the dragon.
            DragonGroundBreathHandler.StartSession(character);
        }

        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            if (__state != 0) DragonGroundBreathDamageNullifyPatch.Disarm(__state);
        }
    }
}
