/*
 * Summons groups of shadow ticks around the Seeker Queen and kills any that are left when she
 * dies. RequestBroodSpawn starts a plugin-hosted coroutine that retries
 * QueenShadowTickForcedRoar.TryForceRoar each frame for up to ten seconds while listening for this
 * queen's forced-roar event. It then spawns one brood per bracket. Each tick gets health equal to
 * the configured hit count, has its drops cleared, and is tagged with the queen's ZDOID and
 * bracket through QueenShadowTickState. A Harmony patch on Character.OnDeath notes in the prefix
 * whether the dying character is the queen and whether this peer owns her. On the owner, the
 * postfix then starts staggered kill coroutines that share one tally, plus a summary log that
 * fires after the longest delay.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 시커 퀸 그림자진드기 무리 소환(강제 포효 대기 후 소환) + 퀸 사망 시 남은 진드기 순차 처치(Cascade).
    /// </summary>
    internal static class QueenShadowTickSummon
    {
        // 그림자진드기 프리팹 이름.
        private const string TickPrefab = "SeekerQueen_ShadowTick";

        // 강제 포효 대기 최대 시간(초).
        private const float ForcedRoarTimeoutSeconds = 10f;

        // 퀸 사망 Cascade: 진드기마다 0~N초 내 무작위 지연 후 처치.
        private const float CascadeMaxDelay = 1f;

        /// <summary>
        /// The coroutine runs on the plugin's MonoBehaviour, not on the queen, so the routine has
        /// to check for itself each frame whether the queen is still alive.
        /// </summary>
        public static void RequestBroodSpawn(Character queen, List<int> brackets)
        {
            Plugin.Instance.StartCoroutine(SpawnJobRoutine(queen, brackets));
        }

        /// <summary>강제 포효(10s) 요청 → 성공/타임아웃 대기 → 무리 소환 시퀀스.
        /// 코루틴은 퀸 사망 시 즉시 중단(사체 위에서 소환 방지).</summary>
        private static IEnumerator SpawnJobRoutine(Character queen, List<int> brackets)
        {
            float elapsed = 0f;
            float logTimer = 0f;
            string lastWeapon = null;
            bool roared = false;
            // OnForcedRoarTriggered is reached through the type name and fires for every queen, so
            // the lambda compares against this queen before setting the captured roared flag.
            System.Action<Character> onForcedRoar = (c) => { if (c == queen) roared = true; };
            QueenShadowTickForcedRoar.OnForcedRoarTriggered += onForcedRoar;

            // 대기 중 0.5초마다 진단 로그.
            while (elapsed < ForcedRoarTimeoutSeconds && !roared)
            {
                // The handler is removed before the early exit, so a dead queen's routine leaves
                // nothing subscribed.
                if (queen == null || queen.IsDead())
                {
                    QueenShadowTickForcedRoar.OnForcedRoarTriggered -= onForcedRoar;
                    yield break;
                }
                // The returned status s is used only by the throttled diagnostic log below.
                bool ok = QueenShadowTickForcedRoar.TryForceRoar(queen, out var s);
                logTimer += Time.deltaTime;
                // logTimer throttles logging to about every half second. weaponChanged is always
                // false on the first log, because lastWeapon starts out null.
                if (logTimer >= 0.5f)
                {
                    logTimer = 0f;
                    var weaponChanged = lastWeapon != null && lastWeapon != s.CurrentWeaponName;
                    lastWeapon = s.CurrentWeaponName;
                    DevLog.Info($"[그림자진드기:강제포효] 대기 {elapsed:F1}s — InAttack={s.InAttack}, IsStaggering={s.IsStaggering}, " +
                                $"현재무기='{s.CurrentWeaponName}'(변경됨={weaponChanged}), " +
                                "공격시작호출=" + (s.LastAttemptResult.HasValue ? $"{s.LastAttemptMethod}, 반환값={s.LastAttemptResult.Value}" : "안 함(쿨다운/안전윈도우 아님)") + ".");
                }
                // elapsed adds up Time.deltaTime, so the 10-second limit is measured in scaled
                // game time.
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Unsubscribing here covers both ways out of the loop: the roar fired or the timeout
            // ran out.
            QueenShadowTickForcedRoar.OnForcedRoarTriggered -= onForcedRoar;

            if (!roared)
            {
                Plugin.Log.LogInfo($"[그림자진드기] {ForcedRoarTimeoutSeconds:F0}초 내 강제 포효 미발동(실패 이유는 바로 위 대기 로그 참고) — 포효 없이 소환 진행.");
            }
            else
            {
                Plugin.Log.LogInfo($"[그림자진드기] 강제 포효 발동 성공 — {elapsed:F1}s 대기.");
            }

            // The loop does not check the queen again after the roar flag ends it, so death in
            // that last frame is caught here.
            if (queen == null || queen.IsDead()) yield break;

            // Each bracket gets its own brood. An empty list spawns nothing, but the summon
            // message is still shown.
            foreach (var bracket in brackets) SpawnBrood(queen, bracket);

            if (!string.IsNullOrEmpty(QueenShadowTickConfig.SummonMessage.Value))
                BossMessageQueue.Show(QueenShadowTickConfig.SummonMessage.Value);
        }

        private static void SpawnBrood(Character queen, int bracket)
        {
            // If ZNetScene is missing or the prefab is not registered, only this brood is
            // abandoned; the other brackets still try.
            var prefab = ZNetScene.instance?.GetPrefab(TickPrefab);
            if (prefab == null)
            {
                Plugin.Log.LogError($"[그림자진드기] 프리팹 '{TickPrefab}'을 찾을 수 없음 — 무리 소환 실패.");
                return;
            }

            var queenId = queen.GetZDOID();
            var center = queen.transform.position;
            var queenRadius = queen.GetRadius();

            // Both values are clamped, so a configured count of 0 still spawns one tick, and a
            // radius of 0 becomes 0.1.
            var spawnRadius = Mathf.Max(0.1f, QueenShadowTickConfig.SpawnRadius.Value);
            var count = Mathf.Max(1, QueenShadowTickConfig.CountPerBrood.Value);
            int summoned = 0;

            for (int i = 0; i < count; i++)
            {
                // Candidate points are limited to the band between the queen's own radius and that
                // radius plus spawnRadius. For example, radius 4 and SpawnRadius 3 give bounds of
                // 4 and 7.
                var pickedOk = BossSummonHelper.TryPickSpawnPoint(center, queenRadius, queenRadius + spawnRadius, out var pos);
                if (!pickedOk) pos = center; // 스폰 지점 샘플링 실패 시 퀸 위치로 폴백.

                var obj = Object.Instantiate(prefab, pos, Quaternion.identity);
                var tick = obj?.GetComponent<Character>();
                // An instance without a Character component is skipped and does not add to
                // summoned.
                if (tick == null) continue;

                // 체력 = 처치에 필요한 타격 수(캐릭터 기본 HP 무관).
                tick.SetLevel(1);
                // Max and current health are both set to HitsToDie (at least 1), so HitsToDie 3
                // leaves the tick at exactly 3 health no matter what its base HP is.
                var health = Mathf.Max(1, QueenShadowTickConfig.HitsToDie.Value);
                tick.SetMaxHealth(health);
                tick.SetHealth(health);
                BossSummonHelper.ClearDrops(obj); // 소환체가 드롭 남기지 않게.
                // Tagging with the queen's ZDOID is what lets FindAliveTicksOf collect these ticks
                // when she dies.
                QueenShadowTickState.MarkTick(obj, queenId, bracket);

                if (!string.IsNullOrEmpty(QueenShadowTickConfig.SummonVFX.Value))
                {
                    // The effect object is destroyed after 3 seconds, and its particle scale is
                    // floored at 0.01.
                    var vfx = BossVFXManager.PlayAndDestroy(QueenShadowTickConfig.SummonVFX.Value, pos, 3f);
                    BossVFXManager.ApplyParticleScale(vfx, Mathf.Max(0.01f, QueenShadowTickConfig.SummonVFXScale.Value));
                }

                summoned++;
            }

            // When summoned is lower than count, some instantiated objects had no Character
            // component.
            Plugin.Log.LogInfo($"[그림자진드기] 무리 소환 완료 — 구간={bracket}%, {summoned}/{count}마리.");
        }

        // Cascade 처치 결과 집계.
        private sealed class CascadeTally { public int Total; public int Succeeded; }

        /// <summary>지연 경과 후 처치 결과를 건수 요약 INFO 한 줄로 남김.</summary>
        private static IEnumerator LogCascadeCompletionRoutine(float delay, CascadeTally tally)
        {
            // The tally is read only after the delay. The caller passes CascadeMaxDelay plus 0.5
            // seconds, which leaves the longest kill routine time to finish its frame waits.
            yield return new WaitForSeconds(Mathf.Max(0f, delay));
            Plugin.Log.LogInfo($"[그림자진드기] 퀸 사망 처치 완료 — {tally.Succeeded}/{tally.Total}마리.");
        }

        /// <summary>제거됐거나 사망했거나 체력 0 이하(이미 죽는 중)이면 처치 완료로 본다.</summary>
        private static bool IsFinished(Character tick) =>
            (tick == null || tick.IsDead()) || tick.GetHealth() <= 0f;

        /// <summary>
        /// Waits the random delay, counts an already-dead tick as a success, then forces a kill and
        /// waits one frame to check it. It retries once more before logging an error. Every routine
        /// for one queen writes into the same tally; Unity coroutines run on the main thread, so
        /// the increments do not race.
        /// </summary>
        private static IEnumerator CascadeKillRoutine(Character tick, float delay, CascadeTally tally)
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // Unity's overloaded == makes a destroyed tick compare equal to null, so it counts as
            // finished.
            if (tick == null || tick.IsDead()) { tally.Succeeded += 1; yield break; }

            float healthBefore = tick.GetHealth();
            QueenShadowTickAttach.ForceKill(tick);
            yield return null; // 1프레임 대기 — 사망 처리가 프레임을 넘겨 반영되는 경우가 있어서.

            if (IsFinished(tick)) { tally.Succeeded += 1; yield break; }

            Plugin.Log.LogWarning($"[그림자진드기] 캐스케이드 처치 1차 실패 — 체력 {healthBefore:F0}→{tick.GetHealth():F0}(사망 아님). 재시도.");
            QueenShadowTickAttach.ForceKill(tick);
            yield return null;

            // A second failure is not counted, so the summary then shows Succeeded below Total.
            if (!IsFinished(tick)) Plugin.Log.LogError($"[그림자진드기] 캐스케이드 처치 2차도 실패 — 체력={tick.GetHealth():F0}. 원인 불명, 다음 세션 조사 필요.");
            else tally.Succeeded++;
        }

        /// <summary>Plugin.Update에서 호출 — 대기 중인 강제 포효 감시.</summary>
        public static void Tick()
        {
            QueenShadowTickForcedRoar.MonitorPending();
        }

        /// <summary>퀸 사망 시: 남은 그림자진드기 전원을 0~N초 범위 내 무작위 지연으로 죽임 —
        /// 한 마리씩 쓰러지는 느낌. 죽이는 쪽은 퀸 소유자만.</summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class QueenDeathCascadePatch
        {
            /// <summary>
            /// Harmony hands this struct from Prefix to Postfix through __state.
            /// </summary>
            public struct DeathState { public bool WasQueen; public bool IsOwner; public ZDOID QueenId; }
            /// <summary>
            /// Queen status, ownership and ZDOID are captured before the original OnDeath runs, so
            /// the postfix uses the values from the moment death began.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Character __instance, out DeathState __state)
            {
                // 퀸 판별은 프리팹 이름 기준(플레이어 제외).
                __state = new DeathState
                {
                    WasQueen = !__instance.IsPlayer() && Utils.GetPrefabName(__instance.gameObject) == "SeekerQueen",
                    IsOwner = __instance.IsOwner(),
                    QueenId = __instance.GetZDOID()
                };
            }

            [HarmonyPostfix]
            public static void Postfix(Character __instance, DeathState __state)
            {
                // Deaths of anything other than the queen return straight away.
                if (!__state.WasQueen) return;
                // Forced-roar state and crossed brackets are cleared on every peer, whether or not
                // it owns the queen.
                QueenShadowTickForcedRoar.ClearState(__instance);
                QueenShadowTickState.ClearCrossedBrackets(__instance);
                // Only the owner issues the kills, so the ticks are not killed once by each peer.
                if (!__state.IsOwner) return;

                var ticks = QueenShadowTickState.FindAliveTicksOf(__state.QueenId);
                // With no living ticks, neither the kill routines nor the summary log are started.
                if (ticks.Count == 0) return;

                DevLog.Info($"[그림자진드기] 퀸 사망 — 남은 그림자 진드기 {ticks.Count}마리 차례로 쓰러짐 예약(0~{CascadeMaxDelay:F1}s).");

                var tally = new CascadeTally { Total = ticks.Count };
                // Each tick draws its own delay between 0 and CascadeMaxDelay, so they fall one by
                // one instead of all at once.
                foreach (var tick in ticks)
                    Plugin.Instance.StartCoroutine(
                        CascadeKillRoutine(tick, Random.Range(0f, CascadeMaxDelay), tally));

                Plugin.Instance.StartCoroutine(LogCascadeCompletionRoutine(CascadeMaxDelay + 0.5f, tally));
            }
        }
    }

    /// <summary>씬 정리 시 그림자진드기 부착 상태 초기화.</summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class QueenShadowTick_ZNetScene_OnDestroy_Patch
    {
        /// <summary>
        /// Clears the tick attachment state whenever the ZNetScene is destroyed.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix() => QueenShadowTickAttach.ResetForSceneUnload();
    }

}
