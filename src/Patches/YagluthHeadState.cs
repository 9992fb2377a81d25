/*
 * Stores the head pattern's state as ZDO values rather than static fields. The boss holds the
 * phase, the correct color index, a wrong-answer flag and message counters. Each head holds a tag,
 * its color index, its correct and resolved flags and its boss's ZDOID. Every accessor tolerates a
 * null character or a missing ZNetView or ZDO: getters fall back to a default, and setters do
 * nothing. ResolveBoss and GetLivingHeads use the stored boss ID to link heads and boss in either
 * direction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 머리 소환 패턴의 보스/머리 ZDO 상태 보관소.
    /// </summary>
    internal static class YagluthHeadState
    {
        // 보스 ZDO 키
        private const string K_Phase          = "bossadd_yagluth_head_phase";     // 0 비활성 / 1 활성 / 2 해결
        /// <summary>
        /// Reads as -1 when unset, which keeps "no choice recorded" distinct from index 0.
        /// </summary>
        private const string K_CorrectColor   = "bossadd_yagluth_head_correctcolor"; // 정답 색 인덱스

        // 머리 ZDO 키
        private const string K_HeadTag        = "bossadd_yagluth_head_tag";
        private const string K_HeadColor      = "bossadd_yagluth_head_color";     // 이 머리의 색 인덱스
        private const string K_HeadCorrect    = "bossadd_yagluth_head_correct";   // 이 머리가 정답인지
        private const string K_HeadBoss       = "bossadd_yagluth_head_boss";      // 보스의 ZDOID
        private const string K_HeadResolved     = "bossadd_yagluth_head_resolved";     // 이 머리가 처리됐는지
        private const string K_WrongOccurred    = "bossadd_yagluth_head_wrongoccurred"; // 오답이 있었는지
        // 메시지 순번 키
        private const string K_WrongMsgSeq     = "bossadd_yagluth_head_wrongmsgseq";
        private const string K_CorrectMsgSeq  = "bossadd_yagluth_head_correctmsgseq";
        private const string K_TimeoutMsgSeq  = "bossadd_yagluth_head_timeoutmsgseq";
        private const string K_CorrectNoStunMsgSeq = "bossadd_yagluth_head_correctnostunmsgseq";

        // 패턴 단계
        public const int PhaseInactive = 0;
        public const int PhaseActive   = 1;
        public const int PhaseResolved = 2;

        // ZDO 접근
        private static ZDO Zdo(Character c) =>
            c?.GetComponent<ZNetView>()?.GetZDO();

        /// <summary>
        /// A missing ZDO or key reads as PhaseInactive, the same as a boss whose pattern has not
        /// started.
        /// </summary>
        public static int GetPhase(Character boss)
            => Zdo(boss)?.GetInt(K_Phase, PhaseInactive) ?? PhaseInactive;

        public static void SetPhase(Character boss, int v)
        {
            // This only writes the value locally. The shown caller follows with ForceSendZDO to
            // push it out right away.
            Zdo(boss)?.Set(K_Phase, v);
        }

        public static int GetCorrectColor(Character boss)
            => Zdo(boss)?.GetInt(K_CorrectColor, -1) ?? -1;

        public static void SetCorrectColor(Character boss, int idx)
        {
            Zdo(boss)?.Set(K_CorrectColor, idx);
        }

        // 머리 여부
        public static bool IsHead(Character c)
            => c != null && (Zdo(c)?.GetBool(K_HeadTag, false) ?? false);

        /// <summary>
        /// Writes nothing when the head has no ZDO. The boss must be non-null, because GetZDOID is
        /// called on it directly.
        /// </summary>
        public static void MarkAsHead(Character head, int colorIndex, bool isCorrect, Character boss)
        {
            ZDO zdo = Zdo(head);
            if (zdo == null) return;
            zdo.Set(K_HeadTag, true);
            zdo.Set(K_HeadColor, colorIndex);
            zdo.Set(K_HeadCorrect, isCorrect);
            // The link is stored as a ZDOID, not an object reference, and ResolveBoss and
            // GetLivingHeads turn it back into a character.
            zdo.Set(K_HeadBoss, boss.GetZDOID());
        }

        public static int GetHeadColorIndex(Character head)
            => Zdo(head)?.GetInt(K_HeadColor, -1) ?? -1;

        public static bool IsHeadCorrect(Character head)
            => Zdo(head)?.GetBool(K_HeadCorrect, false) ?? false;

        public static bool IsHeadResolved(Character head)
            => Zdo(head)?.GetBool(K_HeadResolved, false) ?? false;

        public static void MarkHeadResolved(Character head)
        {
            Zdo(head)?.Set(K_HeadResolved, true);
        }

        public static bool GetWrongOccurred(Character boss)
            => Zdo(boss)?.GetBool(K_WrongOccurred, false) ?? false;

        public static void SetWrongOccurred(Character boss, bool v)
        {
            Zdo(boss)?.Set(K_WrongOccurred, v);
        }

        // 메시지 순번
        public static int GetWrongMsgSeq(Character boss)
            => Zdo(boss)?.GetInt(K_WrongMsgSeq, 0) ?? 0;

        public static void BumpWrongMsgSeq(Character boss)
        {
            ZDO zdo = Zdo(boss);
            // This is a read-then-write increment, so a counter of 2 becomes 3. With no ZDO, the
            // null-conditional skips both the read and the write.
            zdo?.Set(K_WrongMsgSeq, zdo.GetInt(K_WrongMsgSeq, 0) + 1);
        }

        public static int GetCorrectMsgSeq(Character boss)
            => Zdo(boss)?.GetInt(K_CorrectMsgSeq, 0) ?? 0;

        public static void BumpCorrectMsgSeq(Character boss)
        {
            ZDO zdo = Zdo(boss);
            zdo?.Set(K_CorrectMsgSeq, zdo.GetInt(K_CorrectMsgSeq, 0) + 1);
        }

        public static int GetTimeoutMsgSeq(Character boss)
            => Zdo(boss)?.GetInt(K_TimeoutMsgSeq, 0) ?? 0;

        public static void BumpTimeoutMsgSeq(Character boss)
        {
            ZDO zdo = Zdo(boss);
            zdo?.Set(K_TimeoutMsgSeq, zdo.GetInt(K_TimeoutMsgSeq, 0) + 1);
        }

        public static int GetCorrectNoStunMsgSeq(Character boss)
            => Zdo(boss)?.GetInt(K_CorrectNoStunMsgSeq, 0) ?? 0;

        public static void BumpCorrectNoStunMsgSeq(Character boss)
        {
            ZDO zdo = Zdo(boss);
            zdo?.Set(K_CorrectNoStunMsgSeq, zdo.GetInt(K_CorrectNoStunMsgSeq, 0) + 1);
        }

        // 머리에 기록된 ZDOID로 보스를 찾는다(없으면 null).
        public static Character ResolveBoss(Character head)
        {
            ZDO zdo = Zdo(head);
            // A missing head ZDO counts as ZDOID.None, which ends the lookup with null.
            ZDOID bossId = zdo?.GetZDOID(K_HeadBoss) ?? ZDOID.None;
            if (bossId == ZDOID.None) return null;
            // Null also results when no ZNetScene exists or no instance for that ID is present in
            // this scene.
            GameObject go = ZNetScene.instance?.FindInstance(bossId);
            return go?.GetComponent<Character>();
        }

        // 보스에 속한 살아 있는 머리 전부
        public static List<Character> GetLivingHeads(Character boss)
        {
            List<Character> result = new List<Character>();
            if (boss == null) return result;
            ZDOID bossId = boss.GetZDOID();
            // Each call scans every character, skipping dead ones. With three live heads and one
            // dead head of this boss, the list has three entries.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (!IsHead(c)) continue;
                // Matching by ZDOID leaves out heads that belong to another boss.
                if ((Zdo(c)?.GetZDOID(K_HeadBoss) ?? ZDOID.None) == bossId)
                    result.Add(c);
            }
            return result;
        }
    }
}
