/*
 * Keeps the paralysis effect on a hit that Humanoid.BlockAttack clears. The prefix saves the hit's
 * status effect hash in Harmony's __state. If that saved hash is the paralysis effect's and the
 * hash is now 0, the postfix writes it back. It then estimates whether the block was a parry, from
 * the current blocker's timed block bonus and the private m_blockTimer, and sets the pending
 * reason to Parry or Block.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches {
  // 방패로 막거나 패링한 경우 hit의 상태이상이 지워지면 극독마비가 씹힌다. BlockAttack의 Prefix에서
  // 원래 값을 기억하고, Postfix에서 극독마비가 0으로 바뀐 경우에만 원래대로 복원한다
  // (패링 판정은 m_blockTimer 값과 방패의 패링 보너스로 재현해 구분).
  [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
  internal static class QueenVenomParalysisBlockPreservePatch {
    private static readonly FieldInfo s_blockTimerField
      = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
    /// <summary>
    /// Built once, when the class loads; if the method is missing or the delegate can't be made it
    /// is null, and wasParry then stays false.
    /// </summary>
    private static readonly Func<Humanoid, ItemDrop.ItemData> s_getCurrentBlocker
      = BuildGetCurrentBlockerDelegate();

    private static Func<Humanoid, ItemDrop.ItemData> BuildGetCurrentBlockerDelegate() {
      try {
        MethodInfo getMethod = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        return getMethod != null
          ? AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(getMethod, null, true)
          : null;
      } catch (Exception e) {
        Plugin.Log.LogWarning($"[퀸극독마비] Humanoid.GetCurrentBlocker 델리게이트 생성 실패 — 패링 판정은 항상 가드로 간주됨: {e.Message}");
        return null;
      }
    }

    [HarmonyPrefix]
    public static void Prefix(HitData hit, out int __state) {
      // With a null hit, 0 is stored and the postfix returns at its own null check.
      __state = hit != null ? hit.m_statusEffectHash : 0;
    }

    [HarmonyPostfix]
    public static void Postfix(Humanoid __instance, HitData hit, int __state) {
      if (hit == null) {
        return;
      }

      var effect = QueenVenomParalysisStatusEffectSetup.Instance;
      if (effect == null || __state != effect.NameHash()) {
        return; // 극독마비가 실린 공격이 아니면 건드리지 않는다
      }

      if (hit.m_statusEffectHash == 0) {
        // 패링/가드로 지워진 경우에만 복원 — 극독마비는 패링·가드와 무관하게 적용된다.
        hit.m_statusEffectHash = __state;

        bool wasParry = false;
        try {
          ItemDrop.ItemData blocker = s_getCurrentBlocker?.Invoke(__instance);
          // -1 marks an unreadable timer and rules out a parry in the test below.
          float timer = s_blockTimerField != null ? (float)s_blockTimerField.GetValue(__instance) : -1f;
          // Parry only with a timed-block bonus above 1 and a read timer under 0.25; e.g. bonus
          // 1.5 with timer 0.1 gives Parry, while timer 0.4 gives Block.
          wasParry = blocker != null
                     && blocker.m_shared.m_timedBlockBonus > 1f
                     && timer != -1f
                     && timer < 0.25f;
        } catch (Exception e) {
          Plugin.Log.LogWarning($"[퀸극독마비] 패링 판정 재현 실패(가드로 간주) — {e.Message}");
        }

        Character target = __instance;
        if ((object)target != null) {
          // Changes only an entry the RPC_Damage gate already recorded with SetPending; with none
          // pending, nothing is stored.
          QueenVenomParalysisApplyContext.UpgradeReason(
            target,
            wasParry ? QueenVenomParalysisApplyContext.Reason.Parry : QueenVenomParalysisApplyContext.Reason.Block);
        }

        Plugin.Log.LogInfo($"[퀸극독마비] {(wasParry ? "패링" : "가드")}으로 무효화된 상태이상 복원 — 가드/패링해도 극독마비는 걸립니다.");
      }
    }
  }
}
