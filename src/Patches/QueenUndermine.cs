/*
 * When an owned, living SeekerQueen teleports at least MinTeleportDistance while at or below
 * UndermineHPThreshold percent health, a ground burst is scheduled at the spot she left. The
 * prefix captures the start position. The postfix checks distance and health, then starts
 * BurstRoutine on the plugin instance. BurstRoutine shows a telegraph and waits out the warning
 * time while watching the queen. It then plays the configured effect, sound and camera shake, and
 * sends a HitData to each living player inside the radius. For the local player it also logs the
 * health change and, after an estimated delay, the measured knockback distance.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 퀸이 땅을 파고 다른 곳으로 텔레포트한 바로 그 자리에, 잠시 후
    // 땅이 터지며 반경 안의 플레이어에게 피해·넉백을 준다. 가드/회피 판정은
    // Damage 경로에서 처리된다.
    [HarmonyPatch(typeof(TeleportAbility), nameof(TeleportAbility.Setup))]
    internal static class QueenUndermine
    {
        private const string QueenPrefab = "SeekerQueen";

        public struct TeleportState
        {
            public bool ShouldCheck;
            public Character Owner;
            public Vector3 StartPos;
        }

        [HarmonyPrefix]
        public static void Prefix(Character owner, out TeleportState __state)
        {
            // The default state leaves ShouldCheck false, which makes the postfix return at once.
            __state = default;
            if (!QueenAdditionsConfig.UndermineEnabled.Value) return;
            if (owner == null || owner.IsDead()) return;
            if (owner.IsPlayer()) return;
            if (Utils.GetPrefabName(owner.gameObject) != QueenPrefab) return;
            if (!owner.IsOwner()) return;
            // Captured before Setup moves the queen; the burst is placed at this point.
            __state = new TeleportState { ShouldCheck = true, Owner = owner, StartPos = owner.transform.position };
        }

        [HarmonyPostfix]
        public static void Postfix(TeleportState __state)
        {
            if (!__state.ShouldCheck) return;
            Character queen = __state.Owner;
            if (queen == null || queen.IsDead()) return;

            // 실제로 위치가 바뀐 텔레포트에만 반응 — 이동 거리가 MinTeleportDistance 미만이면 제외.
            float dist = Vector3.Distance(queen.transform.position, __state.StartPos);
            if (dist < QueenHiveConfig.MinTeleportDistance.Value) return;

            // 체력 비율이 설정 임계값 이하일 때만 발동.
            // GetMaxHealth가 0이면 나눗셈 자체를 건너뛴다.
            float maxHealth = queen.GetMaxHealth();
            if (maxHealth <= 0f) return;
            // Example: health 400 of 1000 gives 40%, which fires with a threshold of 50 but not
            // with 30.
            float hpPercent = queen.GetHealth() / maxHealth * 100f;
            if (hpPercent > QueenAdditionsConfig.UndermineHPThreshold.Value) return;

            Plugin.Log.LogInfo($"[퀸땅파헤치기] 발동 — 위치={__state.StartPos:F1}, 체력={hpPercent:F0}%.");
            // The routine runs on the plugin instance, so it continues after this postfix returns.
            Plugin.Instance.StartCoroutine(BurstRoutine(queen, __state.StartPos));
        }

        // 텔레그래프(경고 원) → 지연 → 터짐. 터짐 때 이펙트/효과음/화면흔들림을 재생하고
        // 반경 안의 플레이어에게 피해·넉백을 준다.
        private static IEnumerator BurstRoutine(Character queen, Vector3 pos)
        {
            float radius = QueenAdditionsConfig.UndermineRadius.Value;
            // Only the warning time is floored, at 0.1 s; the radius is used as configured.
            float warnTime = Mathf.Max(0.1f, QueenAdditionsConfig.UndermineWarnTime.Value);

            GroundTelegraph.ShowGlobal(pos, radius, warnTime, QueenAdditionsConfig.UndermineTelegraphColor.Value);

            float elapsed = 0f;
            // Frame time is counted in a loop instead of a single wait, so the queen dying during
            // the warning cancels the burst before any damage.
            while (elapsed < warnTime)
            {
                if (queen == null || queen.IsDead())
                {
                    Plugin.Log.LogInfo("[퀸땅파헤치기] 퀸 사망 — 대기 중인 터짐 취소.");
                    yield break;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Checked again after the loop because her death may have happened during the last
            // yielded frame.
            if (queen == null || queen.IsDead()) yield break;

            string vfxName = QueenAdditionsConfig.UndermineBurstVFX.Value;
            if (!string.IsNullOrEmpty(vfxName))
            {
                // 배율이 0 이하이면 원래 이펙트 반경으로 자동 계산한다.
                float fxScale = QueenAdditionsConfig.UndermineBurstVFXScale.Value;
                if (fxScale <= 0f) fxScale = ComputeAutoVfxScale(vfxName, radius);
                BossVFXManager.PlayGlobalScaled(vfxName, pos, 3f, fxScale);
            }
            string sfxName = QueenAdditionsConfig.UndermineBurstSFX.Value;
            if (!string.IsNullOrEmpty(sfxName)) BossVFXManager.PlayGlobal(sfxName, pos, 5f);

            // 화면흔들림은 터짐 반경의 2배 범위로 방송한다. 강도가 0이면 흔들림 없음.
            float cameraShakeStrength = QueenAdditionsConfig.UndermineCameraShakeStrength.Value;
            if (cameraShakeStrength > 0f)
                QueenUndermineCameraShake.PlayGlobal(pos, radius * 2f, cameraShakeStrength);

            float damage = QueenAdditionsConfig.UndermineDamage.Value;
            SimpleDamageType damageType = QueenAdditionsConfig.UndermineDamageType.Value;
            float push = QueenAdditionsConfig.UnderminePushForce.Value;
            var hit = new List<string>();

            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(pos, p.transform.position) > radius) continue;

                // 넉백 방향은 터짐 지점 → 플레이어의 수평 방향.
                Vector3 dir = p.transform.position - pos;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward; // 한가운데에 겹쳤을 때의 기본 방향
                dir.Normalize();

                var hit_data = new HitData();
                SimpleDamageTypeExtensions.ApplyTo(damageType, ref hit_data.m_damage, damage);
                // Blocking and dodging are left to the player's own Damage handling of these
                // flags.
                hit_data.m_blockable = true;
                hit_data.m_dodgeable = true;
                hit_data.m_pushForce = push;
                hit_data.m_point = p.transform.position;
                hit_data.m_dir = dir;
                hit_data.m_staggerMultiplier = 1f;
                hit_data.SetAttacker(queen);

                // Damage 호출 전후의 체력을 읽어 실제로 얼마나 들어갔는지 로그로 남긴다(로컬 플레이어만).
                bool isLocal = p == Player.m_localPlayer;
                // These readings are taken only for the local player; other players get 0 or
                // false, which are not used afterwards.
                float bodyArmorBefore = isLocal ? p.GetBodyArmor() : 0f;
                bool wasBlocking = isLocal && p.IsBlocking();
                bool wasDodging = isLocal && p.IsDodgeInvincible();
                float healthBefore = isLocal ? p.GetHealth() : 0f;
                // 밀림 거리 추정 — 측정 코루틴의 대기 시간 계산용.
                Rigidbody targetBody = p.GetComponent<Rigidbody>();
                // Without a Rigidbody a mass of 10 is assumed; the 0.01 floor keeps the division
                // finite.
                float targetMass = targetBody != null ? Mathf.Max(0.01f, targetBody.mass) : 10f;
                float movementModifier = p.GetEquipmentMovementModifier();
                // This is 1 + modifier clamped to [0.0001, 1], so a positive modifier gives 1 and
                // a modifier of -1 or below gives 0.0001.
                float movementScale = Mathf.Max(0.0001f, Mathf.Clamp01(1f + movementModifier));
                // Example: push 100, modifier -0.1, mass 10 gives 100 × 0.9 / 10 × 2.5 = 22.5, so
                // knockbackTime is 0.225 s and MeasureKnockbackRoutine waits 0.325 s.
                float expectedMoved = push * movementScale / targetMass * 2.5f;
                float knockbackTime = expectedMoved / 100f;
                // Position before the hit; it is the baseline for the measured knockback.
                Vector3 moveStartPos = p.transform.position;

                Plugin.Log.LogInfo(
                    $"[퀸땅파헤치기] 전송 직전 HitData — {hit_data.DescribeForLog()}.");
                p.Damage(hit_data);
                if (isLocal)
                {
                    float healthAfter = p.GetHealth();
                    float hpDiff = healthBefore - healthAfter;
                    // 같은 프레임에 체력 변화가 보이지 않으면 다음 프레임에 다시 읽어 기록한다.
                    if (!Mathf.Approximately(healthBefore, healthAfter))
                    {
                        Plugin.Log.LogInfo(
                            $"[퀸땅파헤치기] 피해 — 설정 피해={damage:F1}({damageType}), 맞기 전 방어력={bodyArmorBefore:F1}, " +
                            $"체력 {healthBefore:F1} → {healthAfter:F1}(감소 {hpDiff:F1}), " +
                            $"가드 중={(wasBlocking ? "예" : "아니오")}, 구르기 중={(wasDodging ? "예" : "아니오")}.");
                    }
                    else
                    {
                        Plugin.Instance.StartCoroutine(
                            LogHealthNextFrame(p, damage, damageType, bodyArmorBefore,
                                healthBefore, wasBlocking, wasDodging));
                    }

                    // Knockback is measured for the local player whether or not the health change
                    // was visible in this frame.
                    Plugin.Instance.StartCoroutine(
                        MeasureKnockbackRoutine(p, moveStartPos, knockbackTime, wasBlocking, wasDodging));
                }
                // Each player in range is listed, including one whose hit was blocked or dodged.
                hit.Add(p.GetPlayerName());
            }

            Plugin.Log.LogInfo($"[퀸땅파헤치기] 터짐 — 위치={pos:F1}, 반경={radius:F1}m, " +
                               $"맞은 인원={hit.Count}" + (hit.Count > 0 ? $"({string.Join(",", hit)})" : ""));
        }

        private static IEnumerator LogHealthNextFrame(
            Player p, float damage, SimpleDamageType damageType, float armorBefore,
            float healthBefore, bool wasBlocking, bool wasDodging)
        {
            // One frame is skipped so that health changes applied after Damage returns become
            // visible.
            yield return null;
            // The player may be gone by the next frame, in which case nothing is logged.
            if (p == null) yield break;
            float healthAfter = p.GetHealth();
            Plugin.Log.LogInfo(
                $"[퀸땅파헤치기] 피해 — 설정 피해={damage:F1}({damageType}), 맞기 전 방어력={armorBefore:F1}, " +
                $"체력 {healthBefore:F1} → {healthAfter:F1}(감소 {healthBefore - healthAfter:F1}), " +
                $"가드 중={(wasBlocking ? "예" : "아니오")}, 구르기 중={(wasDodging ? "예" : "아니오")}, " +
                $"같은 프레임에는 반영 안 됨 — 다음 프레임 값.");
        }

        // 추정한 밀림 시간이 지난 뒤 실제로 밀린 거리를 측정해 기록한다.
        private static IEnumerator MeasureKnockbackRoutine(
            Player p, Vector3 startPos, float waitTime, bool wasBlocking, bool wasDodging)
        {
            // The wait is at least 0.15 s: the 0.05 s floor plus the fixed 0.1 s margin.
            yield return new WaitForSeconds(Mathf.Max(0.05f, waitTime) + 0.1f);
            if (p == null) yield break;
            float moved = Vector3.Distance(startPos, p.transform.position);
            Plugin.Log.LogInfo(
                $"[퀸땅파헤치기] 실측 — 밀린 거리={moved:F1}m, 가드 중={(wasBlocking ? "예" : "아니오")}, " +
                $"구르기 중={(wasDodging ? "예" : "아니오")}.");
        }

        // 원래 터짐 이펙트의 반경 — ParticleSystem의 main.startSize 최댓값
        // 기준으로 처음 한 번만 계산한다(-1 = 아직 측정 안 함).
        private static float s_measuredOriginalRadius = -1f;

        /// <summary>
        /// Makes the auto-scale summary and the CamShaker dump appear once per scene.
        /// </summary>
        private static bool s_vfxScaleLogged;

        private static float ComputeAutoVfxScale(string vfxName, float targetRadius)
        {
            // The cache holds one value regardless of vfxName, so the first measured effect's
            // radius is reused for later names until ResetVfxScaleCacheForSceneUnload. A failed
            // lookup returns -1 and leaves the cache unset, so it is retried on the next burst.
            if (s_measuredOriginalRadius < 0f)
                s_measuredOriginalRadius = MeasureVfxOriginalRadius(vfxName);

            // A missing prefab or very small particles fall back to the unscaled effect.
            if (s_measuredOriginalRadius <= 0.01f) return 1f;

            // Example: a largest startSize of 4 gives a measured radius of 2, and a target radius
            // of 6 then yields scale 3.
            float scale = targetRadius / s_measuredOriginalRadius;
            if (!s_vfxScaleLogged)
            {
                s_vfxScaleLogged = true;
                Plugin.Log.LogInfo(
                    $"[퀸땅파헤치기] 터짐 이펙트 자동 배율 — '{vfxName}' 원래 반경≈{s_measuredOriginalRadius:F1}m" +
                    $"(ParticleSystem startSize 최댓값 기준), 목표 반경={targetRadius:F1}m, 배율={scale:F2}.");
                LogCamShakerReference(vfxName);
            }
            return scale;
        }

        private static float MeasureVfxOriginalRadius(string vfxName)
        {
            if (ZNetScene.instance == null) return -1f;
            GameObject prefab = ZNetScene.instance.GetPrefab(vfxName);
            if (prefab == null) return -1f;

            float maxStartSize = 0f;
            // Inactive children are included, so particle systems disabled on the prefab still
            // count.
            ParticleSystem[] systems = prefab.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                float size;
                switch (main.startSize.mode)
                {
                    case ParticleSystemCurveMode.Curve:
                    case ParticleSystemCurveMode.TwoCurves:
                        // For curves only the multiplier is read, which scales the curve rather
                        // than sampling a size from it.
                        size = main.startSize.curveMultiplier;
                        break;
                    case ParticleSystemCurveMode.Constant:
                        size = main.startSize.constant;
                        break;
                    default: // TwoConstants(등 나머지)
                        // For a random value between two constants, the midpoint is used.
                        size = (main.startSize.constantMin + main.startSize.constantMax) * 0.5f;
                        break;
                }
                // Only the largest system counts. A prefab without particle systems yields 0,
                // which ComputeAutoVfxScale treats as unmeasurable.
                if (size > maxStartSize) maxStartSize = size;
            }

            return maxStartSize * 0.5f; // startSize는 지름이므로 절반을 반경으로 잡음
        }

        // 참고용 — 원래 이펙트 프리팹에 들어 있는 CamShaker 설정을 로그로 남긴다.
        private static void LogCamShakerReference(string vfxName)
        {
            try
            {
                // Any failure here only produces a warning, because this method only writes log
                // lines.
                GameObject prefab = ZNetScene.instance?.GetPrefab(vfxName);
                if (prefab == null) return;
                CamShaker[] shakers = prefab.GetComponentsInChildren<CamShaker>(true);
                if (shakers.Length == 0)
                {
                    Plugin.Log.LogInfo($"[퀸땅파헤치기] '{vfxName}'에 CamShaker 컴포넌트 없음(참고용) — 우리 설정으로만 흔들림.");
                    return;
                }
                foreach (CamShaker shaker in shakers)
                {
                    Plugin.Log.LogInfo(
                        $"[퀸땅파헤치기] '{vfxName}'에 CamShaker 발견(참고용) — range={shaker.m_range:F1}, " +
                        $"strength={shaker.m_strength:F1}, continuous={shaker.m_continous}.");
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[퀸땅파헤치기] CamShaker 참고 조사 실패 — {e.Message}");
            }
        }

        /// <summary>
        /// Called from the ZNetScene.OnDestroy postfix.
        /// </summary>
        public static void ResetVfxScaleCacheForSceneUnload()
        {
            s_measuredOriginalRadius = -1f;
            s_vfxScaleLogged = false;
        }
    }
}
