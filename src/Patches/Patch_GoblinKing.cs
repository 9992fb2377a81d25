/*
 * Speeds up a projectile burst sequence on an Attack by the configured multiplier, then puts the
 * attack back as it was. ConfigureBurstsForBeam saves the original burst count and interval in
 * s_pending and writes new values onto the Attack. The UpdateProjectile postfix fires extra bursts
 * when frame time falls behind the new schedule, and restores the saved values once the fired
 * count reaches the target. The Stop postfix restores them when the sequence is cut short. While a
 * registered attack runs FireProjectileBurst, its owner's instance ID is marked, so the
 * Projectile.Setup prefix can overwrite the hit data and stamp FireMarkerHash. For marked hits
 * from GoblinKing, the BlockAttack patch puts the fire damage back after block calculation. None
 * of this applies to an attack until ConfigureBurstsForBeam has registered it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthBeamFireRatePatch
    {
        /// <summary>
        /// Reflection handles to private Attack fields; if the count or interval handle is null,
        /// ConfigureBurstsForBeam returns its default and registers nothing, and the postfix
        /// returns early.
        /// </summary>
        private static readonly FieldInfo s_burstsField =
            AccessTools.Field(typeof(Attack), "m_projectileBursts");
        private static readonly FieldInfo s_intervalField =
            AccessTools.Field(typeof(Attack), "m_burstInterval");
        private static readonly FieldInfo s_burstsFiredField =
            AccessTools.Field(typeof(Attack), "m_projectileBurstsFired");
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");

        // Attack.FireProjectileBurst() — 1회 정상 발사(카운터 증가 포함).
        private static readonly MethodInfo s_fireBurstMethod =
            AccessTools.Method(typeof(Attack), "FireProjectileBurst");

        /// <summary>
        /// Binds FireProjectileBurst as an open-instance delegate that takes the Attack as its
        /// argument, so the catch-up loop can call it on any instance; returns null when the method
        /// was not found or binding throws, and null turns catch-up off for all attacks.
        /// </summary>
        private static Action<Attack> BuildFireBurstDelegate()
        {
            if (s_fireBurstMethod == null) return null;
            try
            { return AccessTools.MethodDelegate<Action<Attack>>(s_fireBurstMethod, null, true); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[GoblinKing:빔] Attack.FireProjectileBurst 델리게이트 생성 실패 — 몰아쏘기 보정 비활성화. {e}");
                return null;
            }
        }
        /// <summary>
        /// Static initializers run in text order, so s_fireBurstMethod is already set when this
        /// runs; if this field were declared above it, the builder would see null and catch-up
        /// would never work.
        /// </summary>
        private static readonly Action<Attack> s_fireBurstDelegate = BuildFireBurstDelegate();
        /// <summary>
        /// One-shot flags shared by all attacks, so each failure is logged once per process instead
        /// of every frame.
        /// </summary>
        private static bool s_delegateFailLogged;
        private static bool s_catchUpErrorLogged;

        /// <summary>
        /// Floor for the rewritten interval, e.g. an original 0.1s at multiplier 10 gives 0.01s,
        /// which is raised to 0.02s.
        /// </summary>
        private const float MinInterval = 0.02f;
        // 아주 큰 배율에서도 한 프레임에 폭주하는 발사를 만들지 않는 상한.
        private const int MaxCatchUpPerFrame = 30;

        /// <summary>
        /// Per-attack snapshot: OrigBursts and OrigInterval are written back on cleanup,
        /// NewInterval and StartTime drive the catch-up schedule, CatchUpDisabled stops retries
        /// after a throw, and the two totals only feed log lines.
        /// </summary>
        private sealed class Restore
        {
            public int OrigBursts;
            public float OrigInterval;
            public float NewInterval;
            public float StartTime;
            public bool CatchUpDisabled;
            public int TotalCatchUpEvents;
            public int TotalCatchUpShots;
        }

        // 빔 Attack 인스턴스 → 보정 상태.
        private static readonly Dictionary<Attack, Restore> s_pending = new Dictionary<Attack, Restore>();

        /// <summary>
        /// True only from ConfigureBurstsForBeam until CleanupAndRestore removes the entry, which
        /// limits the burst marking and damage override to that window.
        /// </summary>
        public static bool IsBeamAttack(Attack attack)
        {
            return attack != null && s_pending.ContainsKey(attack);
        }

        // 반환값 = 시퀀스 재구성 전 원본 총 지속(초).
        public static float ConfigureBurstsForBeam(Attack attack)
        {
            // Returns 2 seconds without touching the attack, so an unreadable field or null attack
            // leaves vanilla behaviour in place.
            if (s_burstsField == null || s_intervalField == null || attack == null)
                return 2f;

            if (s_fireBurstDelegate == null && !s_delegateFailLogged)
            {
                // 델리게이트가 없으면 프레임 지연 보정(몰아쏘기)은 비활성화된다. 사유는 한 번만 남긴다.
                s_delegateFailLogged = true;
                Plugin.Log.LogError("[GoblinKing:빔] FireProjectileBurst 델리게이트 생성 실패 — " +
                    "프레임 지연 보정(몰아쏘기)이 비활성화됩니다(빔 발사 자체·완료/중단 감지는 정상 동작). " +
                    "FireRateMultiplier가 큰 값일 때 발사 수가 목표에 못 미칠 수 있음.");
            }

            // The fallbacks apply only when GetValue returns null; the values read here become the
            // originals restored later.
            int origBursts = (int)(s_burstsField.GetValue(attack) ?? 1);
            float origInterval = (float)(s_intervalField.GetValue(attack) ?? 0.1f);
            // e.g. 10 bursts at 0.1s give an original duration of 1.0s.
            float origDur = origBursts * origInterval;

            // Clamping to 0.01 keeps the divisor positive, so a zero or negative setting cannot
            // divide by zero or flip the interval's sign.
            float multiplier = Mathf.Max(0.01f, YagluthConfig.BeamFireRateMultiplier.Value);
            // Example: 10 bursts at 0.1s with multiplier 2 give a 0.05s interval and 20 bursts;
            // with 7 bursts at 1.3 the count rounds 9.1 to 9, and at least 1 burst is kept.
            float newInterval = Mathf.Max(MinInterval, origInterval / multiplier);

            // int 변환은 반올림.
            int targetBursts = Mathf.Max(1, Mathf.RoundToInt(origBursts * multiplier));

            // StartTime anchors the catch-up schedule, so this entry must exist before the first
            // UpdateProjectile after the rewrite.
            s_pending[attack] = new Restore
            {
                OrigBursts = origBursts,
                OrigInterval = origInterval,
                NewInterval = newInterval,
                StartTime = Time.time,
            };
            // The new values are written on the live Attack, so the game's own burst loop uses
            // them; catch-up only covers shots the frame rate left behind.
            s_burstsField.SetValue(attack, targetBursts);
            s_intervalField.SetValue(attack, newInterval);

            Plugin.Log.LogInfo($"[GoblinKing:빔] 발사 시퀀스 재구성 — vanilla({origBursts}회×{origInterval}s=" +
                $"{origDur:F1}s) → ({targetBursts}회×{newInterval:F3}s=" +
                $"{targetBursts * newInterval:F1}s), FireRateMultiplier={multiplier}");
            // Returns the duration before the change, e.g. 1.0s in the example above, not the
            // rewritten one.
            return origDur;
        }

        // Attack.UpdateProjectile 포스트픽스 — 발사시퀀스 중 매 프레임 호출된다.
        // m_projectileBurstsFired를 이용해 "발사가 늦어진 만큼"을 한 번에 채운다.
        [HarmonyPatch(typeof(Attack), "UpdateProjectile")]
        private static class CompletionPatch
        {
            /// <summary>
            /// Returns at once for attacks not in s_pending, so unrelated attacks pay only a
            /// dictionary lookup.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Attack __instance)
            {
                if (!s_pending.TryGetValue(__instance, out var r))
                    return;
                if (s_burstsFiredField == null || s_burstsField == null)
                    return;

                // Read after the vanilla update, so the count already includes any burst the game
                // fired this frame.
                int fired = (int)(s_burstsFiredField.GetValue(__instance) ?? 0);
                int target = (int)(s_burstsField.GetValue(__instance) ?? 0);

                // Catch-up needs bursts still owed, a bound delegate and no earlier throw for this
                // attack.
                if (fired < target && s_fireBurstDelegate != null && !r.CatchUpDisabled)
                {
                    // 경과 시간으로 "지금까지 발사됐어야 할 횟수"를 구한다.
                    float elapsed = Time.time - r.StartTime;
                    // The +1 counts the burst due at time zero: 0.23s elapsed at 0.05s gives
                    // floor(4.6)+1 = 5 wanted, so with 3 fired the loop fires 2 more, capped by
                    // target and MaxCatchUpPerFrame.
                    int want = Mathf.Min(target, Mathf.FloorToInt(elapsed / r.NewInterval) + 1);

                    int firedThisFrame = 0;
                    try
                    {
                        // Each call goes through FireProjectileBurst, so its marking patch also
                        // applies to these extra bursts while the attack is still registered.
                        while (fired < want && fired < target && firedThisFrame < MaxCatchUpPerFrame)
                        {
                            s_fireBurstDelegate(__instance);
                            fired++;
                            firedThisFrame++;
                        }
                    }
                    catch (Exception e)
                    {
                        // 이번 빔에서는 재시도를 멈춘다.
                        r.CatchUpDisabled = true;
                        // r.CatchUpDisabled stops retries for this attack only, while the static
                        // flag limits the error log to once for all attacks.
                        if (!s_catchUpErrorLogged)
                        {
                            s_catchUpErrorLogged = true;
                            Plugin.Log.LogError("[GoblinKing:빔] 몰아쏘기 호출 실패 — 이 세션은 몰아쏘기 없이 진행됨(빔 발사 자체는 " +
                                $"정상, 프레임 지연 보정만 비활성화). 매 프레임 재시도하지 않음. {e}");
                        }
                    }

                    // The local count is written back only when the loop fired, so the field
                    // matches the number tracked here.
                    if (firedThisFrame > 0)
                    {
                        // Counts frames that needed catch-up and the shots they added, for the
                        // completion and stop logs.
                        s_burstsFiredField.SetValue(__instance, fired);
                        r.TotalCatchUpEvents++;
                        r.TotalCatchUpShots += firedThisFrame;
                    }
                }

                // 목표치 도달 시 vanilla 원본값으로 복원하고 상태 정리.
                if (fired >= target)
                {
                    // Totals are copied out before cleanup removes the entry, for the log below.
                    int ce = r.TotalCatchUpEvents;
                    int cs = r.TotalCatchUpShots;
                    // This also runs when vanilla alone reaches the target; after removal, further
                    // UpdateProjectile calls leave at the first lookup.
                    CleanupAndRestore(__instance, r, "발사시퀀스완료");
                    Plugin.Log.LogInfo($"[GoblinKing:빔] 발사 시퀀스 완료 — 목표 {target}발/실제 {fired}발, " +
                        $"몰아쏘기 {ce}회(총 {cs}발 보정) — vanilla 원본값 복원");
                }
            }
        }

        // Attack.Stop 포스트픽스 — 빔 시퀀스가 끊겼을 때도 vanilla 원본값으로 되돌린다.
        [HarmonyPatch(typeof(Attack), "Stop")]
        private static class StopCleanupPatch
        {
            /// <summary>
            /// Covers an interrupted sequence: without this the rewritten count and interval would
            /// stay on the Attack and the entry would stay in s_pending.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Attack __instance)
            {
                if (!s_pending.TryGetValue(__instance, out var r))
                    return;

                // Null-conditional reads default progress to 0 when a field handle is missing, so
                // cleanup still runs.
                int fired = (int)(s_burstsFiredField?.GetValue(__instance) ?? 0);
                int target = (int)(s_burstsField?.GetValue(__instance) ?? 0);
                int ce = r.TotalCatchUpEvents;
                int cs = r.TotalCatchUpShots;
                CleanupAndRestore(__instance, r, "공격중단(Stop)");
                Plugin.Log.LogInfo($"[GoblinKing:빔] Attack.Stop() 감지 — 발사 시퀀스 중단({fired}/{target}발, " +
                    $"몰아쏘기 {ce}회/{cs}발), vanilla 원본값 복원");
            }
        }

        // 원본값 복원 + 상태 제거 + 빔 세션 종료.
        private static void CleanupAndRestore(Attack attack, Restore r, string reason)
        {
            // Shared by both end paths; after Remove, IsBeamAttack is false and the burst marking
            // and damage override stop for this attack.
            s_burstsField?.SetValue(attack, r.OrigBursts);
            s_intervalField?.SetValue(attack, r.OrigInterval);
            s_pending.Remove(attack);
            var ch = s_charField?.GetValue(attack) as Character;
            // A session end is requested only when m_character resolves to a Character, with the
            // reason string passed along.
            if (ch != null) YagluthBeamHandler.TryEndSessionNow(ch, reason);
        }
    }

    // --- 빔 발사 구간 마킹 ---
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class YagluthBeamBurstFiringFlagPatch
    {
        // 현재 빔 발사 중인 캐릭터.
        private static readonly HashSet<int> s_firingBeamBurst = new HashSet<int>();
        /// <summary>
        /// Holds GameObject instance IDs only for the span of one FireProjectileBurst call on a
        /// registered attack.
        /// </summary>
        private static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");

        /// <summary>
        /// Queried by the Projectile.Setup prefix to tell whether a projectile is being spawned
        /// inside such a burst.
        /// </summary>
        public static bool IsFiringBeamBurst(Character owner)
        {
            return owner != null && s_firingBeamBurst.Contains(owner.gameObject.GetInstanceID());
        }

        /// <summary>
        /// __state carries the marked ID from prefix to postfix; 0 means nothing was marked and
        /// nothing must be removed.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            __state = 0;
            // 빔 발사 중이 아니면 마킹하지 않는다.
            if (!YagluthBeamFireRatePatch.IsBeamAttack(__instance))
                return;
            var owner = s_charField?.GetValue(__instance) as Character;
            if (owner == null) return;
            int id = owner.gameObject.GetInstanceID();
            s_firingBeamBurst.Add(id);
            __state = id;
        }

        /// <summary>
        /// Clears the mark once the burst call has returned, so projectiles spawned outside the
        /// burst are left alone.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            if (__state != 0)
                s_firingBeamBurst.Remove(__state);
        }
    }

    // --- 빔 발사체: 설정값으로 피해·경직·넉백을 덮어쓴다 ---
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class YagluthBeamProjectileDamagePatch
    {
        // HitData.m_statusEffectHash에 설정되는 마커 해시 — "빔 화염 발사체"를 식별한다.
        internal static readonly int FireMarkerHash = StringExtensionMethods.GetStableHashCode("BossAdd_YagluthBeamFireMarker");

        /// <summary>
        /// Runs for each projectile being set up; only projectiles spawned during a marked burst
        /// are changed.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Character owner, HitData hitData)
        {
            if (owner == null || hitData == null) return;
            if (!YagluthBeamBurstFiringFlagPatch.IsFiringBeamBurst(owner))
                return;

            // Only fire and blunt are replaced; other damage components in the hit keep their
            // existing values.
            hitData.m_damage.m_fire = YagluthConfig.BeamDamageFire.Value;
            hitData.m_damage.m_blunt = YagluthConfig.BeamDamageBlunt.Value;
            hitData.m_blockable = true;
            hitData.m_dodgeable = true;
            hitData.m_staggerMultiplier = YagluthConfig.BeamStaggerMult.Value;

            hitData.m_statusEffectHash = FireMarkerHash;   // 빔 발사체 식별 마커
            if (hitData.m_pushForce <= 0f)                 // 발사 경로 미설정 시 피격 넉백 확보
                hitData.m_pushForce = YagluthConfig.BeamPushForce.Value;

            // Sets the owner as attacker on the hit, which the block patch later reads as its
            // attacker.
            hitData.SetAttacker(owner);
        }
    }

    // 빔 화염(m_statusEffectHash == FireMarkerHash) 방패 차단 예외.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class YagluthBeamFireBlockBypassPatch
    {
        /// <summary>
        /// Saves the fire damage only for hits carrying the marker from a GoblinKing prefab; -1
        /// tells the postfix to do nothing.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(HitData hit, Character attacker, out float __state)
        {
            __state = -1f;
            if (hit == null || attacker == null) return;
            if (Utils.GetPrefabName(attacker.gameObject) != "GoblinKing")
                return;
            if (hit.m_statusEffectHash != YagluthBeamProjectileDamagePatch.FireMarkerHash)
                return;
            __state = hit.m_damage.m_fire;
        }

        /// <summary>
        /// Writes the saved fire value back after BlockAttack, undoing any block change to fire
        /// while other damage components keep their blocked values.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(HitData hit, float __state)
        {
            if (__state < 0f) return;
            hit.m_damage.m_fire = __state;   // vanilla 차단 계산 이후 원본 값 복원
        }
    }
}
