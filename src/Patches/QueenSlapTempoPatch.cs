/*
 * A Harmony postfix on Attack.OnAttackTrigger handles the SeekerQueen slap on the owning client.
 * It measures how far into the playing clip the strike lands. The first time a clip is seen
 * without a cached strike time, it passes that time to QueenSlapTempo. Otherwise it logs the
 * predicted and real start-to-strike durations under the current multipliers. A console command
 * sets or clears QueenSlapTempo.TestWindupOverride, the ZNet and ZNetScene Awake postfixes call
 * RegisterRpc, and ZNetScene.OnDestroy calls ResetForSceneUnload; every patch body catches its own
 * exceptions so none reach the patched game method.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches {
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class QueenSlapTempoTriggerPatch {
        /// <summary>
        /// If the field lookup fails this stays null, the null-conditional read yields no owner,
        /// and the postfix returns without acting.
        /// </summary>
        static readonly FieldInfo s_charField =
            AccessTools.Field(typeof(Attack), "m_character");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance) {
            try {
                if (!QueenSlapTempoConfig.Enabled.Value) return;
                // Only the slap animation continues; every other attack leaves the postfix here.
                if (__instance.m_attackAnimation != QueenSlapTempo.SlapAnim) return;

                Character owner = s_charField?.GetValue(__instance) as Character;
                if (owner == null || Utils.GetPrefabName(owner.gameObject) != QueenSlapTempo.QueenPrefab) return;
                // Only the client that owns the queen measures and broadcasts, so other peers do
                // not send duplicate strike times.
                if (!owner.IsOwner()) return;

                Animator animator = owner.GetComponentInChildren<Animator>();
                if (animator == null) {
                    DevLog.Info("[퀸휘두르기] Animator를 찾지 못함 — 이번 휘두르기는 원래 속도로 재생됨.");
                    return;
                }

                AnimatorClipInfo[] clipInfos = animator.GetCurrentAnimatorClipInfo(0);
                AnimationClip clip = (clipInfos != null && clipInfos.Length > 0) ? clipInfos[0].clip : null;
                if (clip == null) {
                    DevLog.Info("[퀸휘두르기] 재생 중인 클립을 읽지 못함 — 이번 휘두르기는 원래 속도로 재생됨.");
                    return;
                }

                string animName = clip.name;
                float originalClipLength = clip.length;
                if (originalClipLength < 0.01f) {
                    DevLog.Info("[퀸휘두르기] 클립 길이를 읽지 못함 — 이번 휘두르기는 원래 속도로 재생됨.");
                    return;
                }

                // The trigger fires at the moment of the hit, so the animator's position now is
                // the clip time of the strike.
                float normalized = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                // normalizedTime keeps counting past 1 when a state loops, and the modulo keeps
                // only the fraction; for example 1.25 on a 2.0s clip gives a strike at 0.5s.
                float strikeTime = (normalized % 1f) * originalClipLength;

                bool hasStrikeTime = QueenSlapTempo.TryGetCachedStrikeTime(
                    animName, out float gotStrikeTime);

                // A clip with no cached strike time is learned from this swing and broadcast; this
                // swing itself plays at its original speed.
                if (!hasStrikeTime) {
                    QueenSlapTempo.BroadcastLearnedStrikeTime(animName, strikeTime);
                }

                string modeText = QueenSlapTempo.TestWindupOverride.HasValue ? "(고정) " : "";

                if (!hasStrikeTime) {
                    DevLog.Info(
                        $"[퀸휘두르기] {modeText}동작='{animName}' 최초 관측(사전 스캔 실패분) — 이번 휘두르기는 원래 속도로 재생됨"
                        + $"(다음부터 속도 변화 적용), 시작→타격(원래)={strikeTime:F2}s.");
                    return;
                }

                // Stays 1 when the queen has no ZDO or the key is unset.
                float individualMultiplier = 1f;
                ZDO zdo = owner.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null) {
                    individualMultiplier = zdo.GetFloat(QueenSlapTempo.ZdoKeyM, 1f);
                }

                float realElapsed = QueenSlapTempo.GetRealElapsedSinceSwingStart(owner);
                // A negative elapsed value means the swing start is unknown, so "?" is shown.
                string realText = realElapsed >= 0f ? $"{realElapsed:F2}s" : "?";

                // Clamping the window at zero and flooring priorLength at zero means a window
                // longer than strikeTime makes the whole approach run at strikeSpeed.
                float clampedWindow = Mathf.Max(0f, QueenSlapTempoConfig.StrikeWindow.Value);
                float priorLength = Mathf.Max(0f, strikeTime - clampedWindow);
                // Both divisors are floored at 0.01 so the predicted time stays finite when config
                // or stat values are zero or negative.
                float strikeSpeed = Mathf.Max(0.01f, QueenSlapTempoConfig.StrikeSpeed.Value);
                float bossStatMultiplier = Mathf.Max(0.01f, QueenSlapTempo.GetBossStatAttackSpeedMultiplier());

                // Lift time is priorLength / individual, strike time is the rest / strikeSpeed, and
                // both are divided by the boss stat multiplier. For example, strikeTime 1.0,
                // window 0.2, individual 2, speed 1 and stat 1 give 0.4 + 0.2 = 0.6s. A multiplier
                // at or below 0.0001 drops the lift phase entirely.
                float computedSeconds =
                    (((individualMultiplier > 0.0001f ? priorLength / individualMultiplier : 0f)
                      + (strikeTime - priorLength) / strikeSpeed)
                     / bossStatMultiplier);

                DevLog.Info(
                    $"[퀸휘두르기] {modeText}동작={animName}, 들어올리기 x{individualMultiplier:F2}, 내려치기 x{strikeSpeed:F2}, "
                    + $"BossStat배율x{bossStatMultiplier:F2}, 시작→타격 원래 {strikeTime:F2}s → 실제 {realText} (계산 {computedSeconds:F2}s).");
            } catch (Exception ex) {
                // Any failure is logged and swallowed, so the game's attack trigger continues
                // normally.
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenSlapTempoTriggerPatch.Postfix — {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class QueenSlapTempoCommandPatch {
        const string CommandName = "bossadd_slaptempo";

        [HarmonyPostfix]
        public static void Postfix() {
            try {
                RegisterCommand();
            } catch (Exception ex) {
                Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenSlapTempoCommandPatch — {ex}");
            }
        }

        static void RegisterCommand() {
            // The handler covers three cases: no argument reports the current state, "off" clears
            // the override, and a positive number sets it.
            new Terminal.ConsoleCommand(
                CommandName,
                "bossadd_slaptempo [배율|off] — 퀸 휘두르기 들어올리기 배율을 고정(예: 0.5, 2.0)하거나 SpeedSteps 목록 랜덤으로 되돌림(off).",
                (Terminal.ConsoleEventArgs args) => {
                    // Args[0] is the command name itself, so fewer than two entries means no value
                    // was given.
                    if (args.Args.Length < 2) {
                        string state = QueenSlapTempo.TestWindupOverride.HasValue
                            ? "고정 x" + QueenSlapTempo.TestWindupOverride.Value.ToString(CultureInfo.InvariantCulture)
                            : "랜덤(SpeedSteps)";
                        args.Context.AddString($"[bossadd_slaptempo] 현재 상태 — {state}. 사용법: bossadd_slaptempo [배율|off]");
                        return;
                    }
                    string raw = args.Args[1];
                    if (string.Equals(raw, "off", StringComparison.OrdinalIgnoreCase)) {
                        QueenSlapTempo.TestWindupOverride = null;
                        args.Context.AddString("[bossadd_slaptempo] SpeedSteps 목록 랜덤으로 복귀.");
                        Plugin.Log.LogInfo("[퀸휘두르기] 콘솔 명령 — 고정 해제, SpeedSteps 랜덤 복귀.");
                        return;
                    }
                    // Invariant culture makes "0.5" parse the same on every system locale. Zero,
                    // negative or non-numeric input is rejected and leaves the override unchanged.
                    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value <= 0f) {
                        args.Context.AddString("[bossadd_slaptempo] 배율은 0보다 큰 숫자여야 함. 예: 0.5, 2.0, off");
                        return;
                    }
                    QueenSlapTempo.TestWindupOverride = value;
                    args.Context.AddString($"[bossadd_slaptempo] 다음 휘두르기부터 들어올리기 배율 x{value:F2} 고정.");
                    Plugin.Log.LogInfo($"[퀸휘두르기] 콘솔 명령 — 들어올리기 배율 x{value:F2}로 고정.");
                },
                false, false, false, false, true, false, null, false, false, false);
            Plugin.Log.LogInfo("[퀸휘두르기] 콘솔 명령 등록 — 'bossadd_slaptempo [배율|off]', devcommands 불필요.");
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class QueenSlapTempo_ZNetPatch {
        [HarmonyPostfix]
        public static void Postfix() {
            try {
                // This call is also made from ZNetScene.Awake. A failure is swallowed so network
                // startup proceeds without the RPC.
                QueenSlapTempo.RegisterRpc();
            } catch {
                // intentionally quiet: RPC(Remote Procedure Call) registration failure must not break ZNet startup
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class QueenSlapTempo_ZNetScenePatch {
        [HarmonyPostfix]
        public static void Postfix() {
            try {
                QueenSlapTempo.RegisterRpc();
            } catch {
                // intentionally quiet: RPC(Remote Procedure Call) registration failure must not break ZNetScene startup
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class QueenSlapTempo_ZNetScene_OnDestroy_Patch {
        [HarmonyPostfix]
        public static void Postfix() {
            try {
                // Clears QueenSlapTempo's static state when the scene is destroyed, so it does not
                // carry into the next scene.
                QueenSlapTempo.ResetForSceneUnload();
            } catch {
                // intentionally quiet: defensive cleanup on scene unload must not throw into engine shutdown
            }
        }
    }
}
