using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    // 머리 패턴
    //
    // - 강제 포효가 확정되면 머리 4개를 소환한다(YagluthHeadSpawner).
    // - 보스 발광 부분을 정답 머리 색으로 물들인다(YagluthHeadColorHint).
    // - 정답/오답 처리 결과는 이벤트로 알린다.
    internal static class YagluthHeadPatternHandler
    {
        private static bool s_initialized;

        /// <summary>정답 머리가 처리됐을 때(보스).</summary>
        public static event Action<Character> OnCorrectHeadResolved;

        /// <summary>오답 머리가 처리됐을 때(보스, 머리, 색 인덱스).</summary>
        public static event Action<Character, Character, int> OnWrongHeadResolved;

        /// <summary>이벤트 구독 등록. 중복 호출 시 아무것도 하지 않음.</summary>
        public static void Init()
        {
            if (s_initialized) return;
            s_initialized = true;

            YagluthForcedTauntClone.OnForcedTauntTriggered += OnRoarConfirmed;
            OnWrongHeadResolved += YagluthHeadWrongEffectHandler.Apply;
            OnCorrectHeadResolved += YagluthHeadStunHandler.Apply;
            Plugin.Log.LogInfo(
                "[GoblinKing:머리패턴] OnForcedTauntTriggered/2-2 효과 구독 등록 완료.");
        }

        /// <summary>클론 포효 확정 시 머리 소환과 상태 기록.</summary>
        private static void OnRoarConfirmed(Character boss)
        {
            Plugin.Log.LogInfo(
                "[GoblinKing:머리패턴] 강제 포효 확정 이벤트 수신 — " +
                $"Enabled={YagluthConfig.HeadPatternEnabled.Value}, " +
                $"IsOwner={boss?.IsOwner()}");
            if (boss == null || !YagluthConfig.HeadPatternEnabled.Value) return;
            if (!boss.IsOwner()) return; // 소유자만 처리

            Color[] colors = YagluthHeadColors.Get();
            // Random.Range with int bounds excludes the upper bound, so the index is 0–3.
            int correctIndex = UnityEngine.Random.Range(0, 4);

            // 보스 ZDO에 단계/정답 색/오답 여부 기록
            YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseActive);
            YagluthHeadState.SetCorrectColor(boss, correctIndex);
            YagluthHeadState.SetWrongOccurred(boss, false);

            // The state is sent before spawning, so peers can read the correct colour when the
            // heads appear.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 보스 ZDO 상태 기록 완료 — phase=Active, 정답 색 인덱스={correctIndex}");

            // 머리 4개 소환
            List<Character> spawnedHeads = new List<Character>();
            for (int i = 0; i < 4; i++)
            {
                Character head = YagluthHeadSpawner.SpawnOne(boss, i, colors[i], i == correctIndex);
                if (head != null) spawnedHeads.Add(head);
            }

            // 일부 실패 → 만든 머리 제거 후 비활성으로 되돌림
            if (spawnedHeads.Count < 4)
            {
                foreach (Character h in spawnedHeads)
                    h.GetComponent<ZNetView>()?.Destroy();
                // The triggered flag stays set, so Tick never retries. Returning to Inactive
                // restores the health floor for this boss.
                YagluthHeadState.SetPhase(boss, YagluthHeadState.PhaseInactive);
                ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
                YagluthHeadColorHint.Restore(boss.gameObject);
                Plugin.Log.LogError(
                    $"[GoblinKing:머리패턴] 머리 소환 일부 실패({spawnedHeads.Count}/4) — 이미 만든 머리 전부 제거, " +
                    "패턴 상태를 비활성으로 되돌림(무적/색 힌트 없음). 이 보스는 이번 생에서 머리 패턴을 다시 시도하지 않음.");
                return;
            }

            // 정답 색 힌트 적용
            YagluthHeadColorHint.Apply(boss.gameObject, colors[correctIndex]);

            // 시간 제한 시작
            YagluthHeadTimeLimitHandler.Start(boss);

            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] 강제 패턴 2-1 발동 — " +
                $"머리 {spawnedHeads.Count}/4마리 소환, 정답 색 인덱스={correctIndex}");
        }

        internal static void RaiseCorrectResolved(Character boss)
            => SafeEvent.Invoke(OnCorrectHeadResolved, boss, nameof(OnCorrectHeadResolved));

        internal static void RaiseWrongResolved(Character boss, Character head, int colorIndex)
            => SafeEvent.Invoke(OnWrongHeadResolved, boss, head, colorIndex, nameof(OnWrongHeadResolved));
    }
}
