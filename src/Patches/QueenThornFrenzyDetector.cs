/*
 * A Harmony postfix on Attack.DoAreaAttack detects the SeekerQueen's pierce attack on the owning
 * client once her health is at or below the configured percentage. It then starts
 * QueenThornFrenzy.WaitAndTrigger as a coroutine on the plugin instance. The delay is taken from
 * the current animator state so the follow-up begins StartBeforeEnd seconds before the clip ends.
 * When no animator or clip length is available, it uses a fixed 0.5s instead. A per-character
 * timestamp dictionary ignores repeat calls within a guard interval, and ClearState empties it.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches {
    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    internal static class QueenThornFrenzyDetector {
        const string QueenPrefab = "SeekerQueen";
        const string PierceAnim = "attack_pierce";
        const float FallbackDelayAfterTrigger = 0.5f;
        const float DuplicateHitGuardSeconds = 1.0f;

        static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");
        static readonly FieldInfo s_weaponField =
            AccessTools.Field(typeof(Attack), "m_weapon");

        /// <summary>
        /// Holds the last trigger time per queen. Entries stay until ClearState runs.
        /// </summary>
        static readonly Dictionary<Character, float> s_lastTrigger = new Dictionary<Character, float>();

        [HarmonyPostfix]
        public static void Postfix(Attack __instance) {
            if (!QueenThornFrenzyConfig.Enabled.Value) return;

            Character owner = s_charField?.GetValue(__instance) as Character;
            if (owner == null || owner.IsDead()) return;

            if (Utils.GetPrefabName(owner.gameObject) != QueenPrefab) return;

            if (!owner.IsOwner()) return;

            ItemDrop.ItemData weapon = s_weaponField?.GetValue(__instance) as ItemDrop.ItemData;
            if (weapon?.m_shared?.m_attack == null) return;

            // The check uses the weapon's configured attack animation, not the Attack instance's
            // own field.
            if (weapon.m_shared.m_attack.m_attackAnimation != PierceAnim) return;

            float hpMax = owner.GetMaxHealth();
            if (hpMax <= 0f) return;
            // For example 300 of 1000 HP gives 30%, which proceeds only when HPThreshold is 30 or
            // more.
            float hpPct = owner.GetHealth() / hpMax * 100f;
            if (hpPct > QueenThornFrenzyConfig.HPThreshold.Value) return;

            // The interval is at least one second even if MinInterval is set lower, so the several
            // area-attack calls of one cast count as one.
            float interval = Mathf.Max(QueenThornFrenzyConfig.MinInterval.Value, DuplicateHitGuardSeconds);
            float now = Time.time;
            if (s_lastTrigger.TryGetValue(owner, out var last) && now - last < interval) {
                Plugin.Log.LogInfo($"[퀸가시난무] 같은 캐스팅의 중복 DoAreaAttack 호출 무시(간격={(now - last):F2}s).");
                return;
            }
            // The timestamp is stored before the delay is computed, so fallback triggers also
            // start the guard interval.
            s_lastTrigger[owner] = now;

            Animator animator = owner.GetComponentInChildren<Animator>();
            float delaySeconds;
            bool usedFallback;
            int capturedHash = 0;
            float windupAtTrigger = 0f;
            float remainderAtTrigger = 0f;
            float clipLen = 0f;

            if (animator != null) {
                AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
                clipLen = stateInfo.length;
                if (clipLen <= 0.01f) {
                    delaySeconds = FallbackDelayAfterTrigger;
                    usedFallback = true;
                } else {
                    // Example: with a 3.0s clip at normalized 0.4, windup is 1.2s and remainder
                    // 1.8s. StartBeforeEnd 0.5 then gives a 1.3s delay. A StartBeforeEnd larger
                    // than the remainder gives a delay of 0.
                    float normalized = stateInfo.normalizedTime % 1f;
                    windupAtTrigger = normalized * clipLen;
                    remainderAtTrigger = Mathf.Max(0f, clipLen - windupAtTrigger);
                    float startBefore = Mathf.Max(0f, QueenThornFrenzyConfig.StartBeforeEnd.Value);
                    delaySeconds = Mathf.Max(0f, remainderAtTrigger - startBefore);
                    // The state hash is passed to the coroutine alongside the animator and stays 0
                    // whenever the fallback is used.
                    capturedHash = stateInfo.fullPathHash;
                    usedFallback = false;
                }
            } else {
                delaySeconds = FallbackDelayAfterTrigger;
                usedFallback = true;
            }

            Plugin.Log.LogInfo(
                $"[퀸가시난무] 발동 감지 — 체력={hpPct:F0}%, 공격시작→타격={windupAtTrigger:F2}s, "
                + $"타격→모션끝={remainderAtTrigger:F2}s(전체 길이={clipLen:F2}s), 계산한 시작 지연={delaySeconds:F2}s, "
                + $"대체값 사용={(usedFallback ? "예(0.5s)" : "아니오")}.");

            Plugin.Instance.StartCoroutine(
                QueenThornFrenzy.WaitAndTrigger(owner, delaySeconds, animator, capturedHash, usedFallback));
        }

        /// <summary>
        /// Empties the trigger timestamps, dropping every held Character reference.
        /// </summary>
        internal static void ClearState() => s_lastTrigger.Clear();
    }
}
