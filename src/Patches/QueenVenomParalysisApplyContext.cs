using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches {
  // RPC_Damage에서 상태이상 적용을 승인한 결과(사유 + 공격자 체력%)를 소비 시점까지
  // 잠시 보관하는 대기장(Character 인스턴스당 1건, 소비하면 즉시 삭제).
  internal static class QueenVenomParalysisApplyContext {
    public enum Reason { Hit, Block, Parry }

    /// <summary>
    /// Keyed by character, so a second hit before the entry is consumed overwrites the first.
    /// </summary>
    private static readonly Dictionary<Character, (Reason reason, float attackerHpPct)> s_pending
      = new Dictionary<Character, (Reason, float)>();

    public static void SetPending(Character target, Reason reason, float attackerHpPct) {
      s_pending[target] = (reason, attackerHpPct);
    }

    /// <summary>
    /// This does nothing when there is no pending entry, so a blocked hit that the gate rejected
    /// stays rejected.
    /// </summary>
    public static void UpgradeReason(Character target, Reason reason) {
      if (s_pending.TryGetValue(target, out var entry)) {
        s_pending[target] = (reason, entry.attackerHpPct);
      }
    }

    /// <summary>
    /// The entry is removed on read, so each approval is consumed at most once.
    /// </summary>
    public static (Reason reason, float attackerHpPct) TakePending(Character target) {
      if (s_pending.TryGetValue(target, out var entry)) {
        s_pending.Remove(target);
        return entry;
      }
      return (Reason.Hit, -1f); // -1 = 대기 기록 없음
    }
  }
}
