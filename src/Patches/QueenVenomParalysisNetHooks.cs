/*
 * Holds two Harmony postfixes. One resets state in several classes when ZNetScene is destroyed.
 * The other registers the bossadd_paralysis console command when the terminal initializes. That
 * command applies the paralysis effect to the local player, after putting the chosen duration and
 * emote into QueenEmoteCatalog's test overrides.
 */
using System;
using UnityEngine;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace bossadd.Patches {
  [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
  internal static class QueenVenomParalysis_ZNetScene_OnDestroy_Patch {
    [HarmonyPostfix]
    public static void Postfix() {
      // Each call runs that class's ResetForSceneUnload; for the bite safety net this clears its
      // logged flag so its warning can show again.
      QueenVenomParalysisBiteSetupPatch.ResetForSceneUnload();
      QueenVenomParalysisBiteAttackSafetyNetPatch.ResetForSceneUnload();
      QueenEmoteCatalog.ResetForSceneUnload();
      QueenVenomParalysisMouth.ResetForSceneUnload();
    }
  }

  // 명령: 'bossadd_paralysis [초] [이모션]'. 이모션을 생략하면 설정값(Emote)을 쓰고, 'none'이면 비운다.
  // devcommands 토글과 무관하게 항상 등록.
  [HarmonyPatch(typeof(Terminal), "InitTerminal")]
  internal static class QueenVenomParalysisCommandPatch {
    private const string CommandName = "bossadd_paralysis";

    [HarmonyPostfix]
    public static void Postfix() {
      // A failure is logged, not thrown, so it does not escape this InitTerminal postfix.
      try {
        RegisterCommand();
      } catch (Exception e) {
        Plugin.Log.LogError($"[BossAdd:시작준비 실패] QueenVenomParalysisCommandPatch — {e}");
      }
    }

    private static void RegisterCommand() {
      new Terminal.ConsoleCommand(
        CommandName,
        "bossadd_paralysis [초] [이모션] — 내 캐릭터에 극독마비를 즉시 건다. 이모션 생략=설정값 사용, 'none'=이모션 없음.",
        (Terminal.ConsoleEventArgs args) => {
          Player localPlayer = Player.m_localPlayer;
          if (localPlayer == null) {
            args.Context.AddString($"[{CommandName}] 플레이어를 찾을 수 없음.");
            return;
          }

          float duration = QueenVenomParalysisConfig.Duration.Value;
          // Args[0] is the command name, so the duration comes from Args[1]. Invariant culture
          // makes "2.5" parse the same under any locale, and an unparsable value keeps the
          // configured duration. A value such as 0 or -3 is raised to 0.1 s.
          if (args.Args.Length >= 2 && float.TryParse(args.Args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed)) {
            duration = Mathf.Max(0.1f, parsed);
          }

          string emote = QueenVenomParalysisConfig.Emote.Value;
          if (args.Args.Length >= 3) {
            // "none" in any letter case gives an empty emote; any other word is passed on
            // unchecked.
            emote = string.Equals(args.Args[2], "none", StringComparison.OrdinalIgnoreCase) ? "" : args.Args[2];
          }

          SE_BossAddVenomParalysis effect = QueenVenomParalysisStatusEffectSetup.Instance;
          if (effect == null) {
            args.Context.AddString($"[{CommandName}] 극독마비 상태이상이 아직 등록되지 않음(월드 접속 후 사용할 것).");
            return;
          }

          // Both overrides are set before AddStatusEffect, so they are already in place when the
          // effect is added.
          QueenEmoteCatalog.TestDurationOverride = duration;
          QueenEmoteCatalog.TestEmoteOverride = emote;
          localPlayer.GetSEMan().AddStatusEffect(effect, resetTime: true);

          args.Context.AddString($"[{CommandName}] 적용 — 지속시간={duration:F1}s, 이모션={(string.IsNullOrEmpty(emote) ? "없음" : emote)}.");
          Plugin.Log.LogInfo($"[퀸극독마비] 콘솔 명령으로 수동 적용 — 지속시간={duration:F1}s, 이모션='{emote}'.");
        },
        isCheat: false,
        isNetwork: false,
        onlyServer: false,
        isSecret: false,
        allowInDevBuild: true
      );
      Plugin.Log.LogInfo($"[퀸극독마비] 콘솔 명령 등록 — '{CommandName} [초] [이모션]', devcommands 불필요.");
    }
  }
}
