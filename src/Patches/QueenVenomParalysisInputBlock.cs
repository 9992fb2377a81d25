/*
 * Blocks a paralyzed player's input through four Harmony prefixes, each asking IsParalyzed.
 * IsParalyzed looks the paralysis effect up by its name hash in the character's status effect
 * manager. SetControls zeroes movement and clears every action flag before the original runs.
 * UseItem and Interact are skipped by returning false, and StartGuardianPower is skipped and
 * reports false as its result.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches {
  // 플레이어 입력 차단. 대상: Player.SetControls(이동·행동 입력) / Humanoid.UseItem(아이템 사용) / Player.Interact(모든 상호작용) / Player.StartGuardianPower(가디언 파워).
  internal static class QueenVenomParalysisInputBlock {
    public static bool IsParalyzed(Character character) {
      var effect = QueenVenomParalysisStatusEffectSetup.Instance;
      // Before the effect is set up, or for a null character, nothing counts as paralyzed, so each
      // patch lets its original run.
      if (effect == null || character == null) { return false; }
      return character.GetSEMan().GetStatusEffect(effect.NameHash()) != null;
    }
  }

  [HarmonyPatch(typeof(Player), "SetControls")]
  internal static class QueenVenomParalysisSetControlsPatch {
    [HarmonyPrefix]
    public static void Prefix(
        Player __instance,
        ref Vector3 movedir,
        ref bool attack,
        ref bool attackHold,
        ref bool secondaryAttack,
        ref bool secondaryAttackHold,
        ref bool block,
        ref bool blockHold,
        ref bool jump,
        ref bool crouch,
        ref bool run,
        ref bool autoRun,
        ref bool dodge) {
      if (!QueenVenomParalysisInputBlock.IsParalyzed(__instance)) {
        return;
      }
      // The original SetControls still runs afterwards, now with no movement and no actions.
      movedir = Vector3.zero;
      attack = false;
      attackHold = false;
      secondaryAttack = false;
      secondaryAttackHold = false;
      block = false;
      blockHold = false;
      jump = false;
      crouch = false;
      run = false;
      autoRun = false;
      dodge = false;
    }
  }

  [HarmonyPatch(typeof(Humanoid), "UseItem")]
  internal static class QueenVenomParalysisUseItemPatch {
    [HarmonyPrefix]
    public static bool Prefix(Humanoid __instance) {
      // Returning false makes Harmony skip the original UseItem while paralyzed.
      return !QueenVenomParalysisInputBlock.IsParalyzed(__instance);
    }
  }

  [HarmonyPatch(typeof(Player), "Interact")]
  internal static class QueenVenomParalysisInteractPatch {
    [HarmonyPrefix]
    public static bool Prefix(Player __instance) {
      return !QueenVenomParalysisInputBlock.IsParalyzed(__instance);
    }
  }

  // 가디언 파워 차단. 마비 중이면 원본을 건너뛰고 false를 반환한다.
  [HarmonyPatch(typeof(Player), "StartGuardianPower")]
  internal static class QueenVenomParalysisGuardianPowerPatch {
    [HarmonyPrefix]
    public static bool Prefix(Player __instance, ref bool __result) {
      if (!QueenVenomParalysisInputBlock.IsParalyzed(__instance)) {
        return true;
      }
      // Skipping the original leaves __result as the caller's answer, so it is set to false here.
      __result = false;
      return false;
    }
  }
}
