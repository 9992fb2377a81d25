/*
 * After TriggerSpawnAbility.Setup runs for the owning queen and her HP percent is at or below a
 * threshold, broadcasts a warning ring and starts a coroutine. After a delay, that coroutine sends
 * a knockback HitData to each living player inside the radius and cone. The push force comes from
 * inverting a force-to-distance relation, aiming every player at the same configured travel
 * distance whatever their mass and equipment. Logs record the trigger, each hit's computed values
 * and, for the local player, the distance actually moved.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch(typeof(TriggerSpawnAbility), "Setup")]
    internal static class QueenRoarKnockback
    {
        private const string QueenPrefab = "SeekerQueen";
        private const float MinimalDamage = 1f;

        /// <summary>
        /// Harmony matches the owner parameter of Setup by name.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Character owner)
        {
            if (!QueenAdditionsConfig.RoarKnockbackEnabled.Value) return;
            if (owner == null || owner.IsDead()) return;
            if (owner.IsPlayer()) return;
            if (Utils.GetPrefabName(owner.gameObject) != QueenPrefab) return;
            if (!owner.IsOwner()) return;

            float max = owner.GetMaxHealth();
            // Stops a division by zero for a queen with no max health.
            if (max <= 0f) return;
            // Example: 3000 of 12000 HP is 25%, so with a threshold of 30 the roar goes on; a
            // value equal to the threshold also passes.
            float hpPercent = owner.GetHealth() / max * 100f;
            if (hpPercent > QueenAdditionsConfig.RoarKnockbackHPThreshold.Value) return;

            // Origin and facing are taken now, so the push comes from where the roar started even
            // if the queen moves during the delay.
            Vector3 pos = owner.transform.position;
            Vector3 forward = owner.transform.forward;
            float delay = Mathf.Max(0f, QueenAdditionsConfig.RoarKnockbackTriggerDelay.Value);
            float radius = QueenAdditionsConfig.RoarKnockbackRadius.Value;

            // 판정 진단용: 포효(Setup)가 실제로 발동했는지와 당시의 체력 HP%, 발사 위치를 기록한다.
            Plugin.Log.LogInfo(
                $"[퀸포효넉백] 판정 감지 — 위치={pos:F1}, 체력={hpPercent:F0}%, 지연={delay:F1}s.");

            // The ring's duration is the trigger delay, so it expands over the same time the
            // knockback waits.
            QueenRoarKnockbackRing.PlayGlobal(pos, radius, delay, QueenAdditionsConfig.RoarKnockbackRingColor.Value);

            Plugin.Instance.StartCoroutine(KnockbackRoutine(owner, pos, forward, delay, radius));
        }

        // --- 발사 타이밍(지연) 후 일회성 넉백 ---

        private static IEnumerator KnockbackRoutine(Character queen, Vector3 pos, Vector3 forward, float delay, float radius)
        {
            // Waits one frame at a time instead of using WaitForSeconds, so the knockback is
            // called off if the queen dies or is destroyed during the delay.
            if (delay > 0f)
            {
                float elapsed = 0f;
                while (elapsed < delay)
                {
                    if (queen == null || queen.IsDead()) yield break;
                    elapsed += Time.deltaTime;
                    yield return null;
                }
            }

            if (queen == null || queen.IsDead()) yield break;

            float fov = QueenAdditionsConfig.RoarKnockbackAngle.Value;
            float targetDistance = QueenAdditionsConfig.RoarKnockbackPushDistance.Value;
            // Any angle of 359.9 or more counts as a full circle and skips the cone test;
            // otherwise a 90° setting hits players within 45° of her facing.
            bool omni = fov >= 359.9f;
            float halfAngle = fov * 0.5f;

            int hit = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                Vector3 delta = p.transform.position - pos;
                // Height is ignored, so the radius is measured flat.
                delta.y = 0f;
                float dist = delta.magnitude;
                if (dist > radius) continue;

                if (!omni)
                {
                    Vector3 forwardFlat = forward;
                    forwardFlat.y = 0f;
                    // In cone mode a player standing exactly at the origin, or a queen facing
                    // straight up or down, is skipped.
                    if (forwardFlat.sqrMagnitude < 0.001f || delta.sqrMagnitude < 0.001f) continue;
                    float angle = Vector3.Angle(forwardFlat.normalized, delta.normalized);
                    if (angle > halfAngle) continue;
                }

                // Only in full-circle mode can a player at the origin reach here; they are pushed
                // along world forward.
                Vector3 dir = dist > 0.01f ? delta.normalized : Vector3.forward;

                Rigidbody body = p.GetComponent<Rigidbody>();
                float equipMod = p.GetEquipmentMovementModifier();
                float pushForce = ComputePushForceForDistance(targetDistance, body, equipMod);

                HitData kb = new HitData();
                // The minimal damage sends the hit through the normal Damage path; it can be
                // blocked or dodged and causes no stagger.
                kb.m_damage.m_damage = MinimalDamage;
                kb.m_blockable = true;
                kb.m_dodgeable = true;
                kb.m_pushForce = pushForce;
                kb.m_point = p.transform.position;
                kb.m_dir = dir;
                kb.m_staggerMultiplier = 0f;

                // 진단 로그용: 실제로 Damage()가 호출되기 직전 가드/구르기/위치 상태를 먼저 기록해둔다.
                bool wasBlocking = p.IsBlocking();
                bool wasDodging = p.IsDodgeInvincible();
                Vector3 startPos = p.transform.position;

                kb.SetAttacker(queen);
                p.Damage(kb);
                hit++;

                // 판정 진단용: 실제 질량 기준의 환산 num(= pushForce*장비배율/질량*2.5)을 기록하고
                // 임계값(num>=8) 통과 여부를 함께 남긴다.
                float mass = body != null ? Mathf.Max(0.01f, body.mass) : 10f;
                float equipClamped = Mathf.Max(0.0001f, Mathf.Clamp01(1f + equipMod));
                float normalized = pushForce * equipClamped / mass;
                float computedNum = normalized * 2.5f;
                Plugin.Log.LogInfo(
                    $"[퀸포효넉백] 적용 — 대상={p.GetPlayerName()}, 방향={dir:F2}, 목표거리={targetDistance:F1}m, " +
                    $"질량={mass:F1}, 장비배율={equipMod:F2}, 계산된pushForce={pushForce:F0}, 환산num={computedNum:F1}" +
                    $"(임계값8 {(computedNum >= 8f ? "통과" : "미달")}).");

                if (p == Player.m_localPlayer)
                {
                    // Example: computedNum 20 waits 0.2s, to which the measuring routine adds
                    // 0.1s.
                    float measureWait = computedNum / 100f;
                    Plugin.Instance.StartCoroutine(MeasureKnockbackRoutine(
                        p, startPos, measureWait, wasBlocking, wasDodging, targetDistance));
                }
            }

            Plugin.Log.LogInfo(
                $"[퀸포효넉백] 발동 — 위치={pos:F1}, 반경={radius:F1}m, 각도={fov:F0}°, 맞은 인원={hit}명.");
        }

        // 목표 이동 거리(targetDistance)를 얻으려면 실제 넉백 공식을 거꾸로 푼다.
        private static float ComputePushForceForDistance(float targetDistance, Rigidbody body, float equipMod)
        {
            // Inverts the push as pushForce = distance × 2 × mass ÷ equipment factor; with no
            // Rigidbody the mass is 10.
            float mass = body != null ? Mathf.Max(0.01f, body.mass) : 10f;
            // Example: equipMod −0.2 gives 0.8, so 5m needs 5 × 2 × 10 ÷ 0.8 = 125; a positive
            // equipMod clamps to 1, and −1 or lower is floored at 0.0001.
            float equipClamped = Mathf.Max(0.0001f, Mathf.Clamp01(1f + equipMod));

            return targetDistance * 2.0f * mass / equipClamped;
        }

        // 판정 진단용: Damage() 직후 실제 플레이어가 밀린 거리를 기록한다.
        // 로컬 플레이어에게만 호출된다.
        private static IEnumerator MeasureKnockbackRoutine(
            Player p, Vector3 startPos, float waitTime,
            bool wasBlocking, bool wasDodging, float targetDistance)
        {
            // Waits at least 0.05s plus 0.1s of margin before it measures.
            yield return new WaitForSeconds(Mathf.Max(0.05f, waitTime) + 0.1f);
            // Logs nothing if the player object was destroyed in the meantime.
            if (p == null) yield break;
            float moved = Vector3.Distance(startPos, p.transform.position);
            Plugin.Log.LogInfo(
                $"[퀸포효넉백] 실측 — 밀린 거리={moved:F1}m(목표 {targetDistance:F1}m), " +
                $"가드 중={(wasBlocking ? "예" : "아니오")}, " +
                $"구르기 중={(wasDodging ? "예" : "아니오")}.");
        }
    }
}
