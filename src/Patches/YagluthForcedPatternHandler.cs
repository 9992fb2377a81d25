using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 체력이 설정 비율 이하로 내려가면 클론 포효를 강제로 실행시키는 패턴.
    /// 포효 조작/감지 로직은 <see cref="YagluthForcedTauntClone"/>에 있으며,
    /// 이 파일은 체력 트리거·ZDO 기록·메시지·로그만 담당한다.
    /// <para>체력 조건을 만족하면 발동이 확정될 때까지 매 프레임 재시도한다.</para>
    /// </summary>
    internal static class YagluthForcedPatternHandler
    {
        // 발동 완료 플래그의 ZDO 키
        private const string ZdoKeyTriggered = "bossadd_yagluth_forcedpattern_triggered";

        /// <summary>
        /// Set once by Init and never cleared, so repeated Init calls add no second handler.
        /// </summary>
        private static bool             s_initialized;

        // ── 공개 API ─────────────────────────────────────────────────────

        /// <summary>
        /// <para>중복 구독 방지: 이미 초기화됐으면 아무것도 하지 않음.</para>
        /// </summary>
        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;

            // Every confirmed forced taunt reaches this handler, which filters to the boss prefab
            // itself.
            YagluthForcedTauntClone.OnForcedTauntTriggered
                += OnConfirmedTriggered;
            Plugin.Log.LogInfo(
                "[GoblinKing:강제패턴] OnForcedTauntTriggered 구독 등록 완료.");
        }

        // ── 내부: 발동 확정 후 처리 ──
        /// <summary>
        ///   a. ZDO에 "강제 패턴 발동 완료" 기록 후 즉시 전송
        ///   b. 대기 상태 정리
        ///   c. 설정된 포효 메시지 출력
        ///   d. 현재 체력 비율 로그
        /// </summary>
        private static void OnConfirmedTriggered(Character boss)
        {
            // The event may carry any character, so only the boss prefab is recorded.
            if (boss == null || Utils.GetPrefabName(boss.gameObject) != "GoblinKing") return;

            // ① ZDO에 발동 완료 기록
            ZNetView nv = boss.GetComponent<ZNetView>();
            ZDO      zdo = nv != null ? nv.GetZDO() : null;
            if (zdo == null) return;
            // This flag is what Tick checks, so once it is set the boss is never retried while the
            // ZDO keeps the key.
            zdo.Set(ZdoKeyTriggered, true);
            // Pushing the ZDO at once lets other peers see the flag without waiting for the normal
            // sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            // The pending entries are keyed by Unity instance ID, which is local to this process
            // and not networked.
            int id = boss.gameObject.GetInstanceID();
            s_pendingSince.Remove(id);
            s_logged5s.Remove(id);
            s_logged20s.Remove(id);

            // ② 메시지 출력
            if (!string.IsNullOrEmpty(YagluthConfig.ForcedPatternMessage.Value))
                BossMessageQueue.Show(YagluthConfig.ForcedPatternMessage.Value);

            // ③ 체력 로그 한 줄
            float max = boss.GetMaxHealth();
            // A max health of zero would divide by zero, so the log shows 0% instead.
            float pct = max > 0f ? (boss.GetHealth() / max * 100f) : 0f;
            Plugin.Log.LogInfo(string.Format(
                "[GoblinKing:강제패턴] 클론 포효 강제 발동 최종 확정(ZDO 기록) — 체력 {0:F1}%", pct));
        }

        // ── 대기 상태 (보스 인스턴스 ID별) ────────────────────────
        private static readonly System.Collections.Generic.Dictionary<int, float>
            s_pendingSince = new System.Collections.Generic.Dictionary<int, float>();
        private static readonly System.Collections.Generic.HashSet<int>
            s_logged5s     = new System.Collections.Generic.HashSet<int>();
        private static readonly System.Collections.Generic.HashSet<int>
            s_logged20s    = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// <para>매 프레임 호출한다.</para>
        /// </summary>
        public static void Tick()
        {
            // Runs before the enabled check, so pending clones keep being watched even if the
            // pattern is switched off mid-fight.
            YagluthForcedTauntClone.MonitorPending();

            if (!YagluthConfig.ForcedPatternEnabled.Value) return;

            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != "GoblinKing") continue;
                // 소유자만 처리
                if (!c.IsOwner()) continue;

                ZNetView nv  = c.GetComponent<ZNetView>();
                ZDO      zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null) continue;

                // 이미 발동했으면 건너뜀
                bool fired = zdo.GetBool(ZdoKeyTriggered, false);
                // A set flag means the taunt was already confirmed, so there is no retry and no
                // health check.
                if (fired) continue;

                float max = c.GetMaxHealth();
                // A max of zero or less would make the share meaningless, so the boss is skipped.
                if (max <= 0f) continue;
                // Example: 1500 of 5000 health gives 30; with a threshold of 30 the boss qualifies
                // because only values above it skip.
                float pct = (c.GetHealth() / max) * 100f;

                // 체력 조건
                if (c.GetHealth() > max * (YagluthConfig.ForcedPatternHPThreshold.Value / 100f)) continue;

                int id = c.gameObject.GetInstanceID();
                if (!s_pendingSince.ContainsKey(id))
                {
                    // Only the first qualifying frame is recorded, so elapsed counts from when the
                    // condition first held.
                    s_pendingSince[id] = Time.time;
                    Plugin.Log.LogInfo(string.Format(
                        "[GoblinKing:강제패턴] 체력 {0:F1}% 도달 — 클론 포효 발동 대기 시작(안전 윈도우 대기).",
                        pct));
                }

                // 발동이 확정될 때까지 매 프레임 재시도
                YagluthForcedTauntClone.TryForceTaunt(c);

                // 대기 시간이 길어지면 5초/20초에 한 번씩 로그
                float elapsed = Time.time - s_pendingSince[id];
                // HashSet.Add returns false once the ID is present, so each warning logs at most
                // once per pending period.
                if (elapsed >= 5f && s_logged5s.Add(id))
                    Plugin.Log.LogInfo(string.Format(
                        "[GoblinKing:강제패턴] {0:F0}초째 확정 발동 대기 중(공격/회피 중이거나 발동이 "
                        + "반복 취소되는 것으로 추정) — 계속 재시도함.", elapsed));
                // These IDs are cleared only on confirmation, so a boss that is never confirmed
                // keeps its entries.
                if (elapsed >= 20f && s_logged20s.Add(id))
                    Plugin.Log.LogWarning(string.Format(
                        "[GoblinKing:강제패턴] {0:F0}초째 확정 발동 못 함 — 비정상적으로 오래 대기 중. "
                        + "계속 재시도하나 원인 확인 필요.", elapsed));
            }
        }
    }
}
