/*
 * Handles the outcomes of the GoblinKing head pattern on the boss side. A correct answer stores a
 * stun end time in the boss ZDO, unless a wrong answer was recorded earlier. A timeout can heal
 * the boss and records that wrong-answer history. A floating label shows the remaining time. Stun
 * and timer end times are network-time floats in the boss ZDO, so any peer can read them through
 * IsStunned and UpdateTimerDisplay, while the owner writes them and pushes them with ForceSendZDO.
 * Harmony prefixes read IsStunned to skip motion updates and refuse StartAttack, and a
 * FireProjectileBurst prefix/postfix pair flags a boss as firing a meteor burst for the length of
 * that call.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class YagluthHeadStunHandler
    {
        /// <summary>
        /// Boss ZDO key holding the stun end time in seconds of ZNet time; the default 0 means no
        /// stun was ever set.
        /// </summary>
        private const string K_StunUntil = "bossadd_yagluth_head_stununtil";

        private static readonly MethodInfo s_attackStopMethod =
            AccessTools.Method(typeof(Attack), "Stop");

        /// <summary>
        /// Built once during static initialization, so each stun calls Stop through a delegate
        /// instead of MethodInfo.Invoke; null when Stop was not found or the delegate could not be
        /// made.
        /// </summary>
        private static readonly System.Action<Attack> s_attackStopDelegate = BuildAttackStopDelegate();

        /// <summary>
        /// Keeps the error in StopCurrentAttack to a single log entry instead of one per stun.
        /// </summary>
        private static bool s_stopDelegateFailLogged;

        /// <summary>
        /// Returns null instead of throwing, so a failure here cannot break this class's static
        /// initialization; StopCurrentAttack checks for null.
        /// </summary>
        private static System.Action<Attack> BuildAttackStopDelegate()
        {
            if (s_attackStopMethod == null) return null;
            try
            {
                return AccessTools.MethodDelegate<System.Action<Attack>>(s_attackStopMethod);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[GoblinKing:머리패턴] Attack.Stop 델리게이트 생성 실패 — 무력화 중 공격 강제 종료 기능 비활성화. {ex}");
                return null;
            }
        }

        /// <summary>
        /// Only the owner runs this, because it writes the boss ZDO. With an earlier wrong answer
        /// on record, only the no-stun message counter is bumped, and the method returns before the
        /// force-send at the end.
        /// </summary>
        public static void Apply(Character boss)
        {
            if (boss == null || !boss.IsOwner()) return;

            if (YagluthHeadState.GetWrongOccurred(boss))
            {
                YagluthHeadState.BumpCorrectNoStunMsgSeq(boss);
                Plugin.Log.LogInfo("[GoblinKing:머리패턴] 오답 이력 있음 — 무력화 생략(무적 해제만 적용됨), CorrectNoStunMessage 표시.");
                return;
            }

            YagluthHeadState.BumpCorrectMsgSeq(boss);

            // A duration of 0 or less disables the stun, but the correct-answer counter above is
            // still bumped and the ZDO is still force-sent.
            float dur = YagluthConfig.HeadStunDuration.Value;
            if (dur > 0f && ZNet.instance != null)
            {
                ZNetView zView = boss.GetComponent<ZNetView>();
                ZDO zdo = zView?.GetZDO();
                if (zdo == null)
                {
                    Plugin.Log.LogError("[GoblinKing:머리패턴] 무력화 적용 실패 — 보스 ZDO를 가져오지 못함(ZNetView 없음?).");
                }
                else
                {
                    // Example: net time 1000.0 and a duration of 8 store 1008.0, and IsStunned on
                    // every peer stays true until ZNet time reaches 1008.
                    double endNetTime = ZNet.instance.GetTimeSeconds() + dur;
                    zdo.Set(K_StunUntil, (float)endNetTime);

                    // The running attack is stopped before the stagger and the zeroed move
                    // direction, so the boss does not finish a swing while the stun starts.
                    StopCurrentAttack(boss);

                    boss.Stagger(Vector3.zero);
                    boss.SetMoveDir(Vector3.zero);

                    Plugin.Log.LogInfo(
                        $"[GoblinKing:머리패턴] 정답 효과 적용 — 무력화 시작({dur:F0}s), " +
                        $"현재시각={ZNet.instance.GetTimeSeconds():F1}, 계산된종료시각={endNetTime:F1}");
                }
            }

            // Sends the bumped message counter and any new stun key to peers at once, instead of
            // waiting for the regular ZDO sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        private static readonly FieldInfo s_currentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");

        /// <summary>
        /// Only Humanoid has the reflected m_currentAttack field, so other characters return here.
        /// If the field or delegate is missing, the error is logged once and the caller is left
        /// with only Stagger.
        /// </summary>
        private static void StopCurrentAttack(Character boss)
        {
            if (boss is not Humanoid h) return;
            if (s_currentAttackField == null || s_attackStopDelegate == null)
            {
                if (!s_stopDelegateFailLogged)
                {
                    s_stopDelegateFailLogged = true;
                    Plugin.Log.LogError("[GoblinKing:머리패턴] Attack.Stop 델리게이트/필드 준비 실패 — 진행 중 공격 강제 중단이 비활성화됩니다(Stagger 연출만으로 대체 시도, 신뢰도 낮음).");
                }
                return;
            }

            // Null when no attack is running, and then there is nothing to stop.
            Attack atk = s_currentAttackField.GetValue(h) as Attack;
            if (atk == null) return;

            // An exception from Stop is logged as a warning, so Apply still goes on to stagger the
            // boss.
            try
            {
                s_attackStopDelegate(atk);
                Plugin.Log.LogInfo("[GoblinKing:머리패턴] 무력화 시작 — 진행 중이던 공격 강제 Stop() 호출됨");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[GoblinKing:머리패턴] Attack.Stop() 호출 실패 — {ex}");
            }
        }

        /// <summary>
        /// Keyed by the boss GameObject instance ID; holds the Time.time of the last stun VFX spawn
        /// and drives the throttle in SyncStunVfx.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastVfxSpawn = new Dictionary<int, float>();
        /// <summary>
        /// Bosses whose VFX spawn returned null; they get no further attempts until the stun ends
        /// and the entry is cleared.
        /// </summary>
        private static readonly HashSet<int> s_vfxFailed = new HashSet<int>();

        /// <summary>
        /// While the boss is stunned, spawns a short-lived effect at its center at most once per
        /// interval. When it is not stunned, both records are cleared, so the next stun spawns at
        /// once and a failed name is tried again.
        /// </summary>
        public static void SyncStunVfx(Character boss)
        {
            int instId = boss.gameObject.GetInstanceID();

            if (!IsStunned(boss))
            {
                s_lastVfxSpawn.Remove(instId);
                s_vfxFailed.Remove(instId);
                return;
            }

            if (s_vfxFailed.Contains(instId)) return;

            string vfxName = YagluthConfig.HeadStunVFX.Value;
            if (string.IsNullOrEmpty(vfxName)) return;

            // The interval is clamped to at least 0.02 s. Example: interval 0.5 and last spawn at
            // 10.0 means a call at 10.3 returns here and a call at 10.5 spawns again.
            float interval = Mathf.Max(0.02f, YagluthConfig.HeadStunVFXInterval.Value);
            float now = Time.time;
            if (s_lastVfxSpawn.TryGetValue(instId, out float last) && now - last < interval) return;
            s_lastVfxSpawn[instId] = now;

            GameObject go = BossVFXManager.SpawnSafe(vfxName, boss.GetCenterPoint(), Quaternion.identity);
            if (go == null)
            {
                s_vfxFailed.Add(instId);
                return;
            }

            BossVFXManager.ApplyParticleScale(go, YagluthConfig.HeadStunVFXScale.Value);
            // Each instance lives for interval + 0.5 s, so consecutive spawns overlap by about
            // half a second.
            BossVFXManager.SafeDestroy(go, interval + 0.5f);
        }

        /// <summary>
        /// Works on every peer because it only reads the ZDO. It returns false without ZNet or a
        /// ZDO, and false when the key was never written.
        /// </summary>
        public static bool IsStunned(Character boss)
        {
            if (boss == null || ZNet.instance == null) return false;
            ZNetView zView = boss.GetComponent<ZNetView>();
            ZDO zdo = zView?.GetZDO();
            if (zdo == null) return false;
            float endTime = zdo.GetFloat(K_StunUntil, 0f);
            return endTime > 0f && ZNet.instance.GetTimeSeconds() < endTime;
        }

        private static float GetStunUntil(Character boss)
        {
            ZNetView zView = boss?.GetComponent<ZNetView>();
            ZDO zdo = zView?.GetZDO();
            return zdo?.GetFloat(K_StunUntil, 0f) ?? 0f;
        }

        /// <summary>
        /// Owner only. It sets MonsterAI.enabled to the opposite of the stun state, assigning only
        /// when the value differs, so the AI comes back on by itself once the end time passes;
        /// while stunned it also zeroes the move direction on each call.
        /// </summary>
        public static void SyncTick(Character boss)
        {
            if (!boss.IsOwner()) return;

            bool stunned = IsStunned(boss);
            MonsterAI ai = boss.GetComponent<MonsterAI>();
            if (ai != null && ai.enabled == stunned) ai.enabled = !stunned;
            if (stunned) boss.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>
    /// A false return skips Character.UpdateMotion: for any head character always, and for the
    /// GoblinKing prefab only while IsStunned holds.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class YagluthControlledMotionSkipPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Character __instance)
        {
            if (YagluthHeadState.IsHead(__instance)) return false;
            if (Utils.GetPrefabName(__instance.gameObject) == "GoblinKing" &&
                YagluthHeadStunHandler.IsStunned(__instance))
                return false;
            return true;
        }
    }

    /// <summary>
    /// For a stunned GoblinKing the original StartAttack is skipped and the caller receives false,
    /// as if the attack could not start; other prefabs are not affected.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class YagluthHeadStunAttackBlockPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "GoblinKing") return true;
            bool stunned = YagluthHeadStunHandler.IsStunned(__instance);
            if (!stunned) return true;
            __result = false;
            return false;
        }
    }

    internal static class YagluthHeadTimeLimitHandler
    {
        /// <summary>
        /// Boss ZDO key holding the timer end in ZNet seconds; 0 or missing means no timer.
        /// </summary>
        private const string K_EndAt = "bossadd_yagluth_head_timelimit_endat";
        /// <summary>
        /// Set once the timeout has been handled, so CheckExpiry acts only once per Start.
        /// </summary>
        private const string K_Fired = "bossadd_yagluth_head_timelimit_fired";

        /// <summary>
        /// Owner only; a limit of 0 or less disables the timer. Example: a limit of 60 at net time
        /// 500 stores 560, and the fired flag is reset, so a new Start arms the timeout again.
        /// </summary>
        public static void Start(Character boss)
        {
            if (boss == null || !boss.IsOwner() || ZNet.instance == null) return;
            float limit = YagluthConfig.HeadTimeLimit.Value;
            if (limit <= 0f) return;

            ZNetView zView = boss.GetComponent<ZNetView>();
            ZDO zdo = zView?.GetZDO();
            if (zdo == null) return;

            double endTime = ZNet.instance.GetTimeSeconds() + limit;
            zdo.Set(K_EndAt, (float)endTime);
            zdo.Set(K_Fired, false);

            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo($"[GoblinKing:머리패턴] 제한시간 타이머 시작 — {limit:F0}s(종료시각={endTime:F1})");
        }

        /// <summary>
        /// Acts only in the active phase, with the timer armed and not yet fired, once ZNet time
        /// reaches the stored end.
        /// </summary>
        public static void CheckExpiry(Character boss)
        {
            if (YagluthHeadState.GetPhase(boss) != YagluthHeadState.PhaseActive) return;
            if (ZNet.instance == null) return;

            ZNetView zView = boss.GetComponent<ZNetView>();
            ZDO zdo = zView?.GetZDO();
            if (zdo == null) return;

            if (zdo.GetBool(K_Fired, false)) return;

            float endTime = zdo.GetFloat(K_EndAt, 0f);
            if (endTime <= 0f) return;

            if (ZNet.instance.GetTimeSeconds() < endTime) return;

            // The fired flag is written and sent before the penalty, so later checks return at the
            // flag test above.
            zdo.Set(K_Fired, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            float wrongHealPct = YagluthConfig.HeadWrongBossHealPercent.Value;
            // Example: max health 10000 and 15 percent heal 1500; a percent of 0 or less skips
            // both the heal and its VFX.
            float healAmt = boss.GetMaxHealth() * (wrongHealPct / 100f);
            if (healAmt > 0f)
            {
                boss.Heal(healAmt, showText: false);
                YagluthHeadWrongEffectHandler.PlayBossHealVfx(boss);
            }

            // Makes a later correct answer in YagluthHeadStunHandler.Apply skip the stun.
            YagluthHeadState.SetWrongOccurred(boss, true);

            YagluthHeadState.BumpTimeoutMsgSeq(boss);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 제한시간 초과 — 보스 체력 회복={healAmt:F0}({wrongHealPct:F0}%), " +
                $"오답이력=True로 기록(이후 무력화 생략), 머리/무적 유지·패턴 계속 진행, 타이머 표시 종료");
        }

        /// <summary>
        /// Reads only the boss ZDO, so it can run on any peer. The text is empty when the phase is
        /// not active, the timeout has fired or no end time is set.
        /// </summary>
        public static void UpdateTimerDisplay(Character head, Character boss)
        {
            YagluthHeadTimerMarker marker = head.gameObject.GetComponent<YagluthHeadTimerMarker>();
            if (marker == null || marker.Text == null) return;

            string text = "";
            if (boss != null && ZNet.instance != null &&
                YagluthHeadState.GetPhase(boss) == YagluthHeadState.PhaseActive)
            {
                ZNetView bossView = boss.GetComponent<ZNetView>();
                ZDO zdo = bossView?.GetZDO();
                if (zdo != null && !zdo.GetBool(K_Fired, false))
                {
                    float endTime = zdo.GetFloat(K_EndAt, 0f);
                    if (endTime > 0f)
                    {
                        float remain = Mathf.Max(0f, endTime - (float)ZNet.instance.GetTimeSeconds());
                        // Rounds up, so 61.2 s left gives 62 and shows "01:02", and the label
                        // reads "00:00" only once no time is left.
                        int total = Mathf.CeilToInt(remain);
                        int min = total / 60;
                        int sec = total % 60;
                        text = $"{min:00}:{sec:00}";
                    }
                }
            }

            // Writes only on change, to avoid setting TextMesh.text on every call.
            if (marker.Text.text != text) marker.Text.text = text;
        }
    }

    /// <summary>
    /// Holder for the TextMesh that UpdateTimerDisplay writes; with Text null the update does
    /// nothing.
    /// </summary>
    internal sealed class YagluthHeadTimerMarker : MonoBehaviour
    {
        public TextMesh Text;
    }

    internal sealed class YagluthHeadTimerBillboard : MonoBehaviour
    {
        private void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // Points the forward axis along the line from the main camera to this object, so the
            // label turns with the view; nothing happens without a main camera.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
        }
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    internal static class YagluthMeteorBurstPatch
    {
        private static readonly FieldInfo s_charField = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo s_animField = AccessTools.Field(typeof(Attack), "m_attackAnimation");
        private static readonly FieldInfo s_attackProjectileField = AccessTools.Field(typeof(Attack), "m_attackProjectile");

        /// <summary>
        /// Instance IDs of bosses inside a FireProjectileBurst call that passed every meteor check;
        /// IsFiringMeteorBurst reads it.
        /// </summary>
        private static readonly HashSet<int> s_firingMeteorBurst = new HashSet<int>();

        public static bool IsFiringMeteorBurst(Character owner)
            => owner != null && s_firingMeteorBurst.Contains(owner.gameObject.GetInstanceID());

        [HarmonyPrefix]
        public static void Prefix(Attack __instance, out int __state)
        {
            __state = 0;
            if (s_charField == null || s_animField == null) return;

            Character owner = s_charField.GetValue(__instance) as Character;
            if (owner == null) return;
            if (Utils.GetPrefabName(owner.gameObject) != "GoblinKing") return;

            UnityEngine.GameObject atkProj = s_attackProjectileField?.GetValue(__instance) as UnityEngine.GameObject;
            string atkProjName = atkProj != null ? atkProj.name : "(null)";

            if (!YagluthConfig.MeteorEnabled.Value) return;

            string nameFilter = YagluthConfig.MeteorProjectileNameFilter.Value;
            if (string.IsNullOrEmpty(nameFilter)) return;
            if (atkProj == null) return;
            // The filter is a case-insensitive substring test, so the filter "meteor" matches a
            // projectile named "Big_Meteor_A".
            if (atkProjName.IndexOf(nameFilter, System.StringComparison.OrdinalIgnoreCase) < 0) return;

            float maxHp = owner.GetMaxHealth();
            if (maxHp <= 0f) return;
            // Health as a percent of max health, for example 3000 of 10000 is 30; the meteor latch
            // and configured threshold decide whether the burst counts.
            float pct = owner.GetHealth() / maxHp * 100f;
            if (!HPThresholdLatchState.HasReached(owner, "yagluth_meteor", pct, YagluthConfig.MeteorHPThreshold.Value)) return;

            int ownerId = owner.gameObject.GetInstanceID();
            s_firingMeteorBurst.Add(ownerId);
            __state = ownerId;
        }

        [HarmonyPostfix]
        public static void Postfix(int __state)
        {
            if (__state != 0) s_firingMeteorBurst.Remove(__state);
        }
    }
}
