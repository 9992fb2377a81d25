/*
 * Changes the Seeker Queen's attack_slash animation speed once her health falls to a configured
 * threshold. On the owner, the Attack.Start postfix first scans clip events once to learn each
 * clip's strike time. It then rolls a windup multiplier from SpeedSteps, or takes the test
 * override, stores it in the queen's ZDO and forces a send. Learned strike times reach other peers
 * through a routed RPC, so every peer can run ApplyTo. LateTick calls ApplyTo for each queen every
 * frame. Before the strike time, ApplyTo sets animator.speed to the BossStat attack multiplier
 * times either the ZDO windup value or StrikeSpeed, and it resets speed to 1 on the frame the
 * window ends. ResetForSceneUnload clears all of this static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 퀸 휘두르기(attack_slash) 구간형 속도 시스템 — 체력이 임계값 이하일 때만 적용.
    /// 타격 시점 이전의 들어올리기 구간은 휘두르기마다 고른 배율, 타격 직전(StrikeWindow) 구간은 StrikeSpeed 배율,
    /// 둘 다 BossStat 공격 속도 배율에 곱해 적용. 타격 시점은 애니메이션 이벤트 사전 스캔으로 클립별 학습.
    /// </summary>
    internal static class QueenSlapTempo
    {
        // 퀸(시커 퀸) 프리팹 이름.
        internal const string QueenPrefab = "SeekerQueen";
        // 대상 공격 애니메이션.
        internal const string SlapAnim = "attack_slash";
        // 이번 휘두르기의 들어올리기 배율을 담는 ZDO 키.
        internal const string ZdoKeyM = "bossadd_queen_slaptempo_m";
        // 학습한 타격 시점 동기화용 RPC 이름.
        private const string RpcLearnedStrike = "bossadd_queen_slaptempo_learn";
        /// <summary>
        /// Set once the handler is registered. ResetForSceneUnload clears it, so
        /// BroadcastLearnedStrikeTime or RegisterRpc will register again afterwards.
        /// </summary>
        private static bool s_rpcRegistered;
        /// <summary>
        /// A one-shot guard. It is set before the scan begins, so a scan that throws is never
        /// retried.
        /// </summary>
        private static bool s_clipEventsPrescanned;
        /// <summary>
        /// Starts out null, so the first GetParsedSpeedSteps call parses even when the setting is
        /// an empty string.
        /// </summary>
        private static string s_lastSpeedStepsRaw;
        // 값이 있으면 무작위 선택 대신 이 배율을 사용.
        internal static float? TestWindupOverride;
        /// <summary>
        /// An event with either of these function names marks the strike. Only the first match in
        /// each clip is used.
        /// </summary>
        private static readonly string[] s_triggerEventFunctionNames = { "OnAttackTrigger", "Hit" };
        // 퀸별 휘두르기 시작 시각.
        private static readonly Dictionary<Character, float> s_swingStartRealTime = new Dictionary<Character, float>();
        /// <summary>
        /// Lets the windup diagnostic log once per swing. RecordSwingStart sets it back to false.
        /// </summary>
        private static readonly Dictionary<Character, bool> s_midSwingLogged = new Dictionary<Character, bool>();
        // 이전 프레임 퀸별 구간 적용 여부 — 구간이 끝나는 바로 그 프레임에 명시적으로 1배속 복원.
        private static readonly Dictionary<Character, bool> s_wasActive = new Dictionary<Character, bool>();

        // 이전 프레임 InAttack() 값 — 새 공격 시작 감지용, 퀸별.
        private static readonly Dictionary<Character, bool> s_wasInAttack = new Dictionary<Character, bool>();
        // 이번 공격에서 다른 공격 진단 로그를 이미 남겼는지 — 공격 시작당 로그 1회.
        private static readonly Dictionary<Character, bool> s_otherAttackLogged = new Dictionary<Character, bool>();
        // 클립명별 타격 시점(s) 캐시.
        internal static readonly Dictionary<string, float> s_strikeTimeCache = new Dictionary<string, float>();

        // SpeedSteps 설정 파싱 결과 캐시 — 설정 문자열이 바뀔 때만 다시 파싱.
        private static List<float> s_cachedSpeedSteps = new List<float>();

        /// <summary>
        /// Reports the result of the last ApplyTo call for this queen, not the current frame.
        /// </summary>
        internal static bool IsActivelyApplying(Character queen) =>
            s_wasActive.TryGetValue(queen, out var active) && active;

        internal static void RecordSwingStart(Character queen)
        {
            // Time.time is scaled time. GetRealElapsedSinceSwingStart returns -1 for a queen with
            // no recorded swing.
            s_swingStartRealTime[queen] = Time.time;
            s_midSwingLogged[queen] = false;
        }

        internal static float GetRealElapsedSinceSwingStart(Character queen) =>
            s_swingStartRealTime.TryGetValue(queen, out var start) ? Time.time - start : -1f;

        /// <summary>
        /// The test override comes first. An empty step list gives 1, meaning unchanged speed.
        /// Otherwise one step is picked with equal odds; for example, "0.5,1,1.5" picks each value
        /// a third of the time, since the int Range excludes its upper bound.
        /// </summary>
        internal static float RollOrOverrideWindupSpeed()
        {
            if (TestWindupOverride.HasValue) return TestWindupOverride.Value;
            var steps = GetParsedSpeedSteps();
            if (steps.Count == 0) return 1f;
            return steps[UnityEngine.Random.Range(0, steps.Count)];
        }

        private static List<float> GetParsedSpeedSteps()
        {
            string raw = QueenSlapTempoConfig.SpeedSteps.Value ?? "";
            // The raw string is compared on each call, so a config change is picked up on the next
            // roll without a restart.
            if (raw == s_lastSpeedStepsRaw) return s_cachedSpeedSteps;

            s_lastSpeedStepsRaw = raw;
            var parsed = new List<float>();
            foreach (var part in raw.Split(','))
            {
                var token = part.Trim();
                if (token.Length == 0) continue;
                // Parsing uses the invariant culture, so "1.5" reads the same in any locale.
                // Values of 0 or less and non-numbers are dropped with a warning, while empty
                // tokens such as the gap in "1,,2" are skipped silently.
                if (float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0f)
                    parsed.Add(value);
                else
                    Plugin.Log.LogWarning($"[퀸휘두르기] SpeedSteps 항목 '{token}' 무시(숫자가 아니거나 0 이하).");
            }
            // The cache is swapped for a new list, never changed in place.
            s_cachedSpeedSteps = parsed;
            return parsed;
        }

        internal static bool TryGetCachedStrikeTime(string clipName, out float strikeTime) =>
            s_strikeTimeCache.TryGetValue(clipName, out strikeTime);

        /// <summary>학습한 타격 시점을 로컬 캐시에 넣고 모든 피어에 RPC로 전파.</summary>
        internal static void BroadcastLearnedStrikeTime(string clipName, float strikeTime)
        {
            // The local cache is filled first, so the owner applies the strike time even when the
            // broadcast cannot be sent.
            LearnStrikeTime(clipName, strikeTime);
            if (ZRoutedRpc.instance == null) return;
            if (!s_rpcRegistered) RegisterRpc();
            // If registration could not happen, the local learn still stands and nothing is sent.
            if (!s_rpcRegistered) return;
            // Using 0L as the target sends the clip name and time to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcLearnedStrike, clipName, strikeTime);
        }

        internal static void LearnStrikeTime(string clipName, float strikeTime)
        {
            // Later values overwrite earlier ones for the same clip name, so a repeated broadcast
            // is harmless.
            s_strikeTimeCache[clipName] = strikeTime;
        }

        internal static void RegisterRpc()
        {
            if (s_rpcRegistered || ZRoutedRpc.instance == null) return;
            // The sender is ignored. The try/catch means a malformed message is only logged, and
            // the exception does not escape the RPC dispatch.
            ZRoutedRpc.instance.Register<string, float>(RpcLearnedStrike, (_, clipName, strikeTime) =>
            {
                try { LearnStrikeTime(clipName, strikeTime); }
                catch (Exception e) { Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenSlapTempo RpcLearnedStrike 핸들러 — {e}"); }
            });
            s_rpcRegistered = true;
        }

        /// <summary>씬 전환 시 정리 — RPC 등록, 사전 스캔, 타격 시점 캐시, 퀸별 상태를 모두 초기화.</summary>
        internal static void ResetForSceneUnload()
        {
            s_rpcRegistered = false;
            s_clipEventsPrescanned = false;
            // With the cache emptied, strike times are learned again by the next prescan or RPC.
            s_strikeTimeCache.Clear();
            s_swingStartRealTime.Clear();
            s_midSwingLogged.Clear();
            s_wasActive.Clear();
            s_wasInAttack.Clear();
            s_otherAttackLogged.Clear();
        }

        /// <summary>HP 게이트 — 체력 %가 HPThreshold 이하일 때만 통과.</summary>
        internal static bool IsHpGateOpen(Character queen)
        {
            float maxHp = queen.GetMaxHealth();
            // Zero max health keeps the gate closed and avoids dividing by zero.
            if (maxHp <= 0f) return false;
            // For example, 3000 of 10000 HP is 30%, which passes a threshold of 50. The comparison
            // is inclusive.
            float pct = (queen.GetHealth() / maxHp) * 100f;
            return pct <= QueenSlapTempoConfig.HPThreshold.Value;
        }

        /// <summary>퀸의 현재 무기 공격이 휘두르기(attack_slash)인지.</summary>
        private static bool IsSlapWeaponEquipped(Character queen)
        {
            // A queen that is not a Humanoid, or has no weapon or attack data, counts as not
            // slapping.
            var weapon = (queen as Humanoid)?.GetCurrentWeapon();
            return weapon?.m_shared?.m_attack != null && weapon.m_shared.m_attack.m_attackAnimation == SlapAnim;
        }

        private static string GetCurrentAttackAnimName(Character queen)
        {
            var weapon = (queen as Humanoid)?.GetCurrentWeapon();
            return weapon?.m_shared?.m_attack?.m_attackAnimation;
        }

        /// <summary>BossStat 공격 속도 배율 — 퀸 항목이 없으면 1.0.</summary>
        internal static float GetBossStatAttackSpeedMultiplier()
        {
            return BossStatConfig.All.TryGetValue(QueenPrefab, out var entry)
                ? entry.AttackSpeedMultiplier.Value
                : 1f;
        }

        /// <summary>현재 유효 클립 상태(클립명, 길이, 진행도)를 돌려줌 — 전환 중이면 다음(도착) 클립 기준.</summary>
        private static bool TryGetEffectiveClipState(Animator animator, out string clipName, out float clipLength, out float normalizedTime, out bool wasTransition)
        {
            // While a transition is under way, the incoming state's clip and time are used, so
            // speed follows the slash that is starting and not the clip that is ending.
            wasTransition = animator.IsInTransition(0);
            AnimatorClipInfo[] clips;
            if (wasTransition)
            {
                clips = animator.GetNextAnimatorClipInfo(0); // 전환 중이면 다음 클립 사용.
                normalizedTime = animator.GetNextAnimatorStateInfo(0).normalizedTime;
            }
            else
            {
                clips = animator.GetCurrentAnimatorClipInfo(0);
                normalizedTime = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
            }
            if (clips == null || clips.Length == 0 || clips[0].clip == null)
            {
                clipName = null;
                clipLength = 0f;
                return false;
            }
            clipName = clips[0].clip.name;
            clipLength = clips[0].clip.length;
            // Clips of 0.01 seconds or less are rejected, but clipName is still filled in.
            return clipLength > 0.01f;
        }

        /// <summary>애니메이터 컨트롤러의 모든 클립 이벤트를 한 번 스캔해 타격 이벤트 시각을 클립별로 학습.
        /// "Attack Slash" 클립은 이벤트 목록을 진단 로그로 남기고, 재생 속도를 바꾸는 바닐라 "Speed" 이벤트는 경고.</summary>
        internal static void TryPrescanClipEvents(Animator animator)
        {
            if (s_clipEventsPrescanned) return;
            // The guard is set before the try, so an exception does not trigger a fresh scan on
            // every swing.
            s_clipEventsPrescanned = true;
            try
            {
                var controller = animator.runtimeAnimatorController;
                var clips = controller?.animationClips;
                if (clips == null)
                {
                    DevLog.Info("[퀸휘두르기] 애니메이션 이벤트 사전 스캔 — 컨트롤러/클립 목록을 못 구함, 라이브 측정으로 폴백.");
                    return;
                }

                int learned = 0;
                foreach (var clip in clips)
                {
                    if (clip == null) continue;
                    var events = clip.events;

                    // This block only logs and warns. Learning happens further down for every
                    // clip, including these.
                    if (clip.name.StartsWith("Attack Slash", StringComparison.Ordinal))
                    {
                        if (events == null || events.Length == 0)
                        {
                            DevLog.Info("[퀸휘두르기:이벤트] 클립=" + clip.name + " — 애니메이션 이벤트 없음.");
                        }
                        else
                        {
                            foreach (var ev in events)
                            {
                                if (ev == null) continue;
                                DevLog.Info($"[퀸휘두르기:이벤트] 클립={clip.name}, 함수={ev.functionName}, 시각={ev.time:F3}s, " +
                                            $"float={ev.floatParameter}, int={ev.intParameter}, string='{ev.stringParameter}'.");
                                if (ev.functionName == "Speed")
                                    Plugin.Log.LogWarning($"[퀸휘두르기] 클립={clip.name}에 재생 속도를 바꾸는 바닐라 이벤트(Speed={ev.floatParameter}) " +
                                                          "발견 — 이 모드의 \"1배(원래 속도)\"가 바닐라 원본 휘두르기와 다를 수 있음.");
                            }
                        }
                    }

                    // Clips already in the cache, for instance from an earlier RPC, are not
                    // scanned again.
                    if (s_strikeTimeCache.ContainsKey(clip.name) || events == null) continue;

                    foreach (var ev in events)
                    {
                        if (ev == null) continue;
                        bool isTrigger = false;
                        foreach (var functionName in s_triggerEventFunctionNames)
                        {
                            if (ev.functionName == functionName)
                            {
                                isTrigger = true;
                                break;
                            }
                        }
                        if (!isTrigger) continue;

                        // Event time is in clip seconds, which is the same unit ApplyTo uses for
                        // elapsed time.
                        BroadcastLearnedStrikeTime(clip.name, ev.time);
                        learned++;
                        break;
                    }
                }

                DevLog.Info($"[퀸휘두르기] 애니메이션 이벤트 사전 스캔 — 컨트롤러 클립 {clips.Length}개 중 타격 시점 학습 {learned}건" +
                            "(학습된 클립은 첫 휘두르기부터 속도 변화 적용됨).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[퀸휘두르기] 애니메이션 이벤트 사전 스캔 실패 — 기존처럼 클립마다 처음 1회는 원래 속도로 폴백. {e}");
            }
        }

        /// <summary>매 프레임 모든 퀸에 구간 속도 적용.</summary>
        internal static void LateTick()
        {
            // All characters are checked every frame and filtered by prefab name, so every queen
            // in the scene is handled on every peer.
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsPlayer()) continue;
                if (Utils.GetPrefabName(character.gameObject) != QueenPrefab) continue;
                ApplyTo(character);
            }
        }

        private static void ApplyTo(Character queen)
        {
            var animator = queen.GetComponentInChildren<Animator>();
            if (animator == null) return;

            // 새 공격 시작을 InAttack() false→true 전환으로 잡음.
            bool inAttack = queen.InAttack();
            // A missing entry counts as false, so a queen seen for the first time while attacking
            // also counts as starting a new attack.
            if (inAttack && !(s_wasInAttack.TryGetValue(queen, out var wasInAttack) && wasInAttack))
            {
                // 새 공격 시작 — 다른 공격 진단 로그를 다시 허용.
                s_otherAttackLogged[queen] = false;
            }
            s_wasInAttack[queen] = inAttack;

            // When wantOn is false, the restore branch below can still reset speed if the previous
            // frame was changing it.
            bool wantOn = QueenSlapTempoConfig.Enabled.Value
                          && inAttack
                          && IsHpGateOpen(queen)
                          && IsSlapWeaponEquipped(queen);

            bool inSpeedWindow = false; // 이 프레임에 실제로 속도 조작 중인지(아래 복원 판정용).
            float bossStatMultiplier = 1f, applyMultiplier = 1f;
            string appliedSegmentLabel = null; // 디버그 로그용
            float clipSpeed = 1f, effectiveClipSpeed = 1f;
            string animName = null;
            float realElapsed = 0f, clipLength = 0f, normalizedTimeUsed = 0f;
            bool usedTransitionClip = false;
            float strikeTime = 0f;

            // A speed change needs a learned strike time for the effective clip. Without one, this
            // frame leaves the animator's speed as it was.
            if (wantOn && TryGetEffectiveClipState(animator, out animName, out clipLength, out normalizedTimeUsed, out usedTransitionClip)
                && TryGetCachedStrikeTime(animName, out strikeTime))
            {
                // 클립 내 경과 시간(s) — 타격 시점 이전일 때만 속도 조작.
                realElapsed = normalizedTimeUsed % 1f * clipLength;

                // At or after the strike time nothing is applied here, so the frame that crosses
                // the strike takes the restore path.
                if (realElapsed < strikeTime)
                {
                    inSpeedWindow = true;
                    bossStatMultiplier = GetBossStatAttackSpeedMultiplier();
                    float window = Mathf.Max(0f, QueenSlapTempoConfig.StrikeWindow.Value);
                    // With strikeTime 1.2 and StrikeWindow 0.3, the window starts at 0.9. Elapsed
                    // 1.0 uses StrikeSpeed and elapsed 0.5 uses the windup value. A window longer
                    // than strikeTime starts at 0, so StrikeSpeed covers the whole pre-strike
                    // part.
                    float strikeWindowStart = Mathf.Max(0f, strikeTime - window);
                    if (realElapsed >= strikeWindowStart)
                    {
                        applyMultiplier = QueenSlapTempoConfig.StrikeSpeed.Value;
                        appliedSegmentLabel = "내려치기";
                    }
                    else
                    {
                        var zdo = queen.GetComponent<ZNetView>()?.GetZDO();
                        // Reads the multiplier the owner wrote at swing start. If the ZDO or the
                        // key is missing, 1 is used.
                        applyMultiplier = zdo?.GetFloat(ZdoKeyM, 1.0f) ?? 1.0f;
                        appliedSegmentLabel = "들어올리기";
                    }
                    clipSpeed = bossStatMultiplier;
                    // For example, BossStat 1.2 times windup 0.5 gives an animator speed of 0.6.
                    effectiveClipSpeed = clipSpeed * applyMultiplier;
                }
            }

            // 구간이 끝나는 바로 그 프레임에 animator.speed=1.0 명시적 복원.
            bool wasActive = s_wasActive.TryGetValue(queen, out var prevActive) && prevActive;
            // Stored before the branch below, so the next frame can tell that this frame was
            // changing speed.
            s_wasActive[queen] = inSpeedWindow;

            if (inSpeedWindow)
            {
                var beforeSpeed = animator.speed;
                animator.speed = effectiveClipSpeed;

                bool alreadyLogged = s_midSwingLogged.TryGetValue(queen, out var logged) && logged;
                if (appliedSegmentLabel == "들어올리기" && !alreadyLogged)
                {
                    float windowGuard = Mathf.Max(0f, QueenSlapTempoConfig.StrikeWindow.Value);
                    float strikeWindowStartGuard = Mathf.Max(0f, strikeTime - windowGuard);
                    // Logs once per swing when the windup reaches half of the strike window start.
                    // For example, a start of 0.9 logs at 0.45 s or later.
                    if (strikeWindowStartGuard > 0.0001f && realElapsed >= strikeWindowStartGuard * 0.5f)
                    {
                        s_midSwingLogged[queen] = true;
                        DevLog.Info($"[퀸휘두르기:진단] 동작={animName}, 구간={appliedSegmentLabel}, animator.speed(적용 전)={beforeSpeed:F3} → (적용 후)={effectiveClipSpeed:F3}" +
                                    $"(BossStat배율={bossStatMultiplier:F2}×구간배율={applyMultiplier:F2}), normalizedTime={normalizedTimeUsed:F3}" +
                                    $"(원래시간={realElapsed:F2}s/클립길이={clipLength:F2}s), 전환중={usedTransitionClip}, " +
                                    $"그림자진드기 덤벼들기 핸들러=퀸과 무관(prefab 검사로 항상 1x).");
                    }
                }
            }
            else if (wasActive)
            {
                // Speed is set to exactly 1, not back to any earlier value, and the BossStat
                // factor is no longer applied by this code.
                animator.speed = 1f; // 구간 이탈 — 명시적 복원.
                DevLog.Info("[퀸휘두르기] 구간 적용 종료 — animator.speed=1.0으로 복원, 이후 바닐라/BossStat 경로에 맡김.");
            }
            else if (inAttack && !IsSlapWeaponEquipped(queen) && !(s_otherAttackLogged.TryGetValue(queen, out var otherAttackLogged) && otherAttackLogged))
            {
                // 휘두르기가 아닌 공격 — 공격당 1회 진단 로그.
                s_otherAttackLogged[queen] = true;
                // A log showing animator speed equal to the square of the BossStat multiplier
                // means that multiplier was applied twice.
                var attackAnimName = GetCurrentAttackAnimName(queen) ?? "?";
                var bossStatMul = GetBossStatAttackSpeedMultiplier();
                DevLog.Info($"[퀸휘두르기:진단] 다른 공격 확인 — 동작={attackAnimName}, animator.speed={animator.speed:F3}, " +
                            $"BossStat공격배율={bossStatMul:F2}(일치해야 정상, 배율²이면 이중적용).");
            }
        }
    }

    /// <summary>
    /// 퀸 휘두르기 시작 시(소유자만): 클립 이벤트 사전 스캔, 이번 휘두르기의 들어올리기 배율을 골라 ZDO에 기록·전송,
    /// 휘두르기 시작 시각 기록.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class QueenSlapTempoStartPatch
    {
        /// <summary>
        /// __result false means the original Start did not begin an attack, so nothing is rolled.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(Attack __instance, Humanoid character, bool __result)
        {
            try
            {
                if (!__result || !QueenSlapTempoConfig.Enabled.Value) return;
                if (__instance.m_attackAnimation != QueenSlapTempo.SlapAnim) return;

                var queen = character as Character;
                if (queen == null || Utils.GetPrefabName(queen.gameObject) != QueenSlapTempo.QueenPrefab) return;
                // Only the owner writes the ZDO, so every peer reads one multiplier for each
                // swing.
                if (!queen.IsOwner()) return;
                // Below the HP gate nothing is written, and the ZDO keeps whatever value an
                // earlier swing set.
                if (!QueenSlapTempo.IsHpGateOpen(queen)) return;

                var animator = queen.GetComponentInChildren<Animator>();
                // Scanning before the first speed change lets strike times apply from the very
                // first slash.
                if (animator != null) QueenSlapTempo.TryPrescanClipEvents(animator);

                var chosenSpeed = QueenSlapTempo.RollOrOverrideWindupSpeed();

                var zdo = queen.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null) return;

                zdo.Set(QueenSlapTempo.ZdoKeyM, chosenSpeed);
                // Forcing the send pushes this swing's multiplier out right away, so peers do not
                // apply the previous swing's value during the windup.
                ZDOMan.instance?.ForceSendZDO(queen.GetZDOID());
                QueenSlapTempo.RecordSwingStart(queen);
            }
            catch (Exception e)
            {
                // The catch keeps an exception in this postfix from reaching the caller of
                // Attack.Start.
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenSlapTempoStartPatch.Postfix — {e}");
            }
        }
    }
}
