/*
 * Adds behaviors to the Eikthyr boss on the client that owns it: minion summons from health steps,
 * a repeating timer and a one-time low-health special, a horn attack that flings nearby players,
 * and a phase-two lightning barrage started by its stomp. Tick scans characters, keeping timing
 * per instance in memory and trigger flags on the boss ZDO so they survive reconnects. Summons go
 * through BossSummonHelper, which delays them and counts pending spawns. Lightning coroutines are
 * tracked so that player death or respawn stops them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BepInEx;

namespace bossadd.Patches
{
    /// <summary>
    /// Timing data for one boss instance, held only in memory and dropped when that boss dies.
    /// </summary>
    internal class EikthyrSummonTracker
    {
        public float LastTimerSummon;
        public bool  TimerInitialized;
        /// <summary>
        /// float.MinValue means no Awake was recorded, and Time.time minus it is huge, so the spawn
        /// grace never holds back such a tracker.
        /// </summary>
        public float SpawnTime = float.MinValue; // Awake 시각 — 소환 유예 판정용
    }

    // 에이크쉬르 인스턴스별 상태
    internal static class EikthyrSummonState
    {
        /// <summary>
        /// Keyed by Unity instance ID. Entries are removed only by the death patch.
        /// </summary>
        private static readonly Dictionary<int, EikthyrSummonTracker> s_map
            = new Dictionary<int, EikthyrSummonTracker>();

        /// <summary>
        /// Creates an empty tracker on first lookup, so callers never get null.
        /// </summary>
        public static EikthyrSummonTracker GetOrCreate(int id)
        {
            if (!s_map.TryGetValue(id, out var t))
            {
                t = new EikthyrSummonTracker();
                s_map[id] = t;
            }
            return t;
        }

        public static void Remove(int id) => s_map.Remove(id);
    }

    // 체력 단계 트리거 — ZDO에 저장해 재접속해도 중복 트리거 안 됨
    internal static class EikthyrSummonZdoState
    {
        /// <summary>
        /// ZDO keys. The steps key holds a comma-separated list of step indices, such as "3,2,1".
        /// </summary>
        private const string K_STEPS   = "bossadd_eik_steps";
        private const string K_SPECIAL = "bossadd_eik_special";

        public static bool HasTriggeredStep(Character boss, int step)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;
            // Returns false when the boss has no ZNetView or ZDO.
            return ParseSteps(zdo.GetString(K_STEPS, "")).Contains(step);
        }

        public static void MarkTriggeredStep(Character boss, int step)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            string cur = zdo.GetString(K_STEPS, "");
            // Appends without checking for duplicates, because Tick calls HasTriggeredStep first.
            zdo.Set(K_STEPS, string.IsNullOrEmpty(cur) ? step.ToString() : cur + "," + step);
            // Pushes the changed ZDO to peers right away instead of waiting for the regular sync.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        public static bool IsSpecialTriggered(Character boss)
        {
            var zdo = boss?.GetComponent<ZNetView>()?.GetZDO();
            return zdo != null && zdo.GetBool(K_SPECIAL, false);
        }

        public static void MarkSpecialTriggered(Character boss)
        {
            if (boss == null) return;
            var nview = boss.GetComponent<ZNetView>();
            nview?.GetZDO()?.Set(K_SPECIAL, true);
            // A single bool that is set once and never cleared in this code.
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());
        }

        /// <summary>
        /// An empty string yields an empty set, and tokens that don't parse as integers in
        /// invariant culture are skipped.
        /// </summary>
        private static HashSet<int> ParseSteps(string s)
        {
            var set = new HashSet<int>();
            if (string.IsNullOrEmpty(s)) return set;
            foreach (string tok in s.Split(','))
                if (int.TryParse(tok, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int v))
                    set.Add(v);
            return set;
        }
    }

    internal static class EikthyrSummonHelper
    {
        private const string BossName = "Eikthyr";
        /// <summary>
        /// Radius around the boss inside which living summons count toward the cap.
        /// </summary>
        private const float  NearRadius = 50f;

        /// <summary>
        /// Passes only on the owning client, for a living boss with the exact "Eikthyr" prefab
        /// name.
        /// </summary>
        public static bool ShouldProcess(Character c)
        {
            if (!c.IsOwner())   return false;
            if (c.IsDead())     return false;
            if (Utils.GetPrefabName(c.gameObject) != BossName) return false;
            return true;
        }

        /// <summary>
        /// Summons regular minions, capped by MaxTotalSummons across living nearby minions plus
        /// spawns still pending in BossSummonHelper.
        /// </summary>
        public static void TrySummon(Character boss, string reason)
        {
            if (ZNetScene.instance == null) return;

            string prefabName = EikthyrSummonConfig.SummonPrefab.Value;
            // Count and max are at least 1 and level is clamped to 1..5, so out-of-range config
            // still gives a valid request.
            int    count      = Mathf.Max(1, EikthyrSummonConfig.SummonCount.Value);
            int    level      = Mathf.Clamp(EikthyrSummonConfig.SummonLevel.Value, 1, 5);
            int    max        = Mathf.Max(1, EikthyrSummonConfig.MaxTotalSummons.Value);

            int current = CountNearby(boss.transform.position, prefabName, NearRadius)
                        + BossSummonHelper.GetPendingCount(prefabName);
            if (current >= max)
            {
                Plugin.Log.LogInfo($"[EikthyrSummon] 소환 생략 - 최대 수 초과 ({current}/{max}, 예정 소환 포함) [{reason}]");
                return;
            }
            // Example: max 6, with 4 already present or pending and count 3, spawns 2.
            int toSpawn = Mathf.Min(count, max - current);

            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogError("[EikthyrSummon] 프리팹 '" + prefabName + "'을 찾을 수 없음");
                return;
            }

            // The fixed 1f is the effect scale for regular summons. The special summon passes its
            // own configured scale.
            BossSummonHelper.StartDelayedSpawns(boss, "에이크쉬르", prefab, prefabName,
                toSpawn, level,
                EikthyrSummonConfig.UseCLLC.Value,
                EikthyrSummonConfig.SpawnRadius.Value, EikthyrSummonConfig.SpawnDelay.Value,
                1f, reason);
        }

        /// <summary>
        /// Spawns the full special count with no cap check against nearby or pending minions. The
        /// only guard is the one-time ZDO flag checked in Tick.
        /// </summary>
        public static void TrySpecialSummon(Character boss)
        {
            if (ZNetScene.instance == null) return;
            string pfName = EikthyrSummonConfig.SpecialSummonPrefab.Value;
            int    count  = Mathf.Max(1, EikthyrSummonConfig.SpecialSummonCount.Value);
            int    level  = Mathf.Clamp(EikthyrSummonConfig.SpecialSummonLevel.Value, 1, 5);

            var pfab = ZNetScene.instance.GetPrefab(pfName);
            if (pfab == null)
            {
                Plugin.Log.LogError("[SpecialSummon] 프리팹 '" + pfName + "'을 찾을 수 없음");
                return;
            }
            BossSummonHelper.StartDelayedSpawns(boss, "에이크쉬르", pfab, pfName,
                count, level,
                EikthyrSummonConfig.UseCLLC.Value,
                EikthyrSummonConfig.SpawnRadius.Value, EikthyrSummonConfig.SpawnDelay.Value,
                EikthyrSummonConfig.SpecialSummonVfxScale.Value, "스페셜 소환");
        }

        private static int CountNearby(Vector3 center, string prefabName, float radius)
        {
            int n = 0;
            // Iterates over a copy of the character list and skips dead characters and other
            // prefabs.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (Utils.GetPrefabName(c.gameObject) != prefabName) continue;
                if (Vector3.Distance(c.transform.position, center) <= radius) n++;
            }
            return n;
        }
    }

    // 스폰 시각 기록 — 소환 유예는 생존 시간 기준
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class EikthyrSpawnTimePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            // Runs for every Character Awake, so the name check limits it to Eikthyr before any
            // state is touched.
            if (Utils.GetPrefabName(__instance.gameObject) != "Eikthyr") return;
            var tracker = EikthyrSummonState.GetOrCreate(__instance.GetInstanceID());
            // Start of the 3-second grace that Tick checks.
            tracker.SpawnTime = Time.time;
            Plugin.Log.LogInfo("[EikthyrSummon] 에이크쉬르 스폰 시각 기록 (소환 유예 시작)");
        }
    }

    // 체력 단계 + 타이머 이중 트리거. 소유자인 보스만 처리
    public static class EikthyrTimerSummonHandler
    {
        /// <summary>
        /// Handles each owned, living Eikthyr. A mode other than Timer runs the health-step path, a
        /// mode other than Health runs the timer path, and the special summon is checked in every
        /// mode.
        /// </summary>
        public static void Tick()
        {
            if (!EikthyrSummonConfig.Enabled.Value) return;
            if (Plugin.SummonBlocked) return;
            // Nothing is processed while the local player is missing or dead.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;

            var mode = EikthyrSummonConfig.TriggerMode.Value;

            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c.IsDead()) continue;
                if (!c.IsOwner())            continue;
                if (Utils.GetPrefabName(c.gameObject) != "Eikthyr") continue;

                var tracker = EikthyrSummonState.GetOrCreate(c.GetInstanceID());

                float maxHp = c.GetMaxHealth();
                // Zero max health would divide by zero, so such characters are skipped.
                if (maxHp <= 0f) continue;
                float healthPct = c.GetHealth() / maxHp;

                // 스폰 유예 — 생존 시간만 본다
                if (Time.time - tracker.SpawnTime < 3f) continue;

                if (mode != SummonTriggerMode.Timer)
                {
                    int stepCount = EikthyrSummonConfig.HealthStepCount.Value;
                    // Example: with 4 steps, 60% health gives floor(2.4)=2. At full health the
                    // step equals 4 and fails step < stepCount, so nothing fires until the boss
                    // has taken damage.
                    int step = Mathf.FloorToInt(healthPct * stepCount);
                    // 단계 테이블은 100% 단계를 만들지 않는다 (풀피 스폰 유예)
                    if (step < stepCount && !EikthyrSummonZdoState.HasTriggeredStep(c, step))
                    {
                        // The step is marked before summoning, so a summon that bails out early is
                        // not retried for this step.
                        EikthyrSummonZdoState.MarkTriggeredStep(c, step);
                        // Used only for the log and reason text: step 2 of 4 reads as 50%.
                        float threshold = (float)step / stepCount * 100f;
                        Plugin.Log.LogInfo($"[EikthyrSummon] 체력 단계 트리거: {healthPct:P0} → 단계 {step}/{stepCount}");
                        EikthyrSummonHelper.TrySummon(c, $"체력 ~{threshold:F0}% 단계");
                    }
                }

                if (EikthyrSummonConfig.SpecialSummonEnabled.Value && !EikthyrSummonZdoState.IsSpecialTriggered(c))
                {
                    float specialPct = healthPct * 100f;
                    // Compared in percent. A threshold of 30 fires once health is at or below 30%.
                    if (specialPct <= EikthyrSummonConfig.SpecialSummonHealthThreshold.Value)
                    {
                        // The flag is set before summoning, so the special fires at most once per
                        // boss ZDO.
                        EikthyrSummonZdoState.MarkSpecialTriggered(c);
                        Plugin.Log.LogInfo($"[SpecialSummon] 스페셜 소환 발동! 체력 {specialPct:F1}% / "
                            + $"{EikthyrSummonConfig.SpecialSummonPrefab.Value} x{EikthyrSummonConfig.SpecialSummonCount.Value}");
                        EikthyrSummonHelper.TrySpecialSummon(c);
                    }
                }

                if (mode != SummonTriggerMode.Health)
                {
                    float now      = Time.time;
                    float interval = EikthyrSummonConfig.TimerInterval.Value;
                    // The first pass only starts the clock, so the first timer summon comes one
                    // full interval later. Example: an interval of 30 started at t=10 fires at
                    // t>=40, then t>=70.
                    if (!tracker.TimerInitialized)
                    {
                        tracker.TimerInitialized = true;
                        tracker.LastTimerSummon  = now;
                    }
                    else if (now - tracker.LastTimerSummon >= interval)
                    {
                        // The clock resets to now rather than advancing by the interval, so a late
                        // tick pushes later summons back.
                        tracker.LastTimerSummon = now;
                        Plugin.Log.LogInfo($"[EikthyrSummon] 타이머 트리거 ({interval}초 경과)");
                        EikthyrSummonHelper.TrySummon(c, $"타이머 {interval}초");
                    }
                }
            }
        }
    }

    // 사망 시 소환 데이터 초기화 — 재도전 시 다음 스폰을 첫 스폰으로 취급
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class EikthyrDeathResetPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (Utils.GetPrefabName(__instance.gameObject) != "Eikthyr") return;
            // Only the in-memory tracker is removed. The step and special flags on the ZDO are
            // left unchanged here.
            EikthyrSummonState.Remove(__instance.GetInstanceID());   // 다음 스폰을 첫 스폰으로 취급 — 유예 다시
            Plugin.Log.LogInfo("[EikthyrSummon] 에이크쉬르 사망 → 소환 데이터 초기화 (재도전 가능)");
        }
    }

    // 뿔 공격 시 근처 플레이어 발사 — Attack.DoMeleeAttack Postfix
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    public static class EikthyrHornLaunchPatch
    {
        private static readonly FieldInfo s_mCharacter       = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly MethodInfo s_forceJumpMethod = typeof(Character).GetMethod(
            "ForceJump", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, new Type[] { typeof(Vector3), typeof(bool) }, null);
        private static readonly FieldInfo s_attackRangeField     = AccessTools.Field(typeof(Attack), "m_attackRange");
        private static readonly FieldInfo s_attackAnimationField = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            if (!EikthyrSummonConfig.HornLaunchEnabled.Value) return;

            var bossH = s_mCharacter.GetValue(__instance) as Humanoid;
            if (bossH == null || !bossH.IsOwner() || bossH.IsDead()) return;
            if (Utils.GetPrefabName(bossH.gameObject) != "Eikthyr") return;

            string currentAnim = (s_attackAnimationField?.GetValue(__instance) as string)?.ToLower() ?? "";
            string targetAnim  = EikthyrSummonConfig.HornLaunchAnimName.Value?.ToLower() ?? "";
            // An empty configured name matches any melee attack. Otherwise the current animation
            // name must contain it, compared in lower case.
            if (!string.IsNullOrEmpty(targetAnim) && !currentAnim.Contains(targetAnim)) return;

            float maxHp = bossH.GetMaxHealth();
            if (maxHp <= 0f) return;
            float bossHealthPct = bossH.GetHealth() / maxHp * 100f;
            // Launches only when health is at or below the threshold percentage.
            if (bossHealthPct > EikthyrSummonConfig.HornLaunchHealthThreshold.Value) return;

            // Example: a chance of 25 lets the launch proceed when Random.value × 100 is at most
            // 25, about one attack in four.
            if (UnityEngine.Random.value * 100f > EikthyrSummonConfig.HornLaunchProcChance.Value) return;

            // 사거리 — 프리팹 Attack.m_attackRange 그대로
            float range = (float)(s_attackRangeField?.GetValue(__instance) ?? 1.5f);

            float hForce = EikthyrSummonConfig.HornLaunchHorizontalForce.Value;
            float vForce = EikthyrSummonConfig.HornLaunchVerticalForce.Value;
            Vector3 bossPos = bossH.transform.position;

            // 사거리 안 플레이어 전원에게 발사
            var players = Player.GetAllPlayers();
            int launchedCount = 0;
            bool affectBlocking = EikthyrSummonConfig.HornLaunchAffectsBlocking.Value;
            foreach (var p in players)
            {
                if (p == null || p.IsDead()) continue;
                if (Vector3.Distance(p.transform.position, bossPos) > range) continue;

                // Blocking players are spared only when HornLaunchAffectsBlocking is off. Dodge
                // invincibility spares a player in every case.
                if (!affectBlocking && p.IsBlocking())
                {
                    Plugin.Log.LogInfo($"[HornLaunch] '{p.GetPlayerName()}' 블록/패링 중 — 발사 스킵");
                    continue;
                }
                if (p.IsDodgeInvincible())
                {
                    Plugin.Log.LogInfo($"[HornLaunch] '{p.GetPlayerName()}' 구르기 무적 중 — 발사 스킵");
                    continue;
                }

                Vector3 dir = p.transform.position - bossPos;
                // The direction is flattened so the push is horizontal before the vertical force
                // is added. A player almost exactly on the boss's position is pushed along the
                // boss's facing, so a near-zero vector is never normalized.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.001f) dir = bossH.transform.forward;
                dir.Normalize();

                // Example: a direction of (1,0,0) with horizontal force 10 and vertical force 8
                // gives a velocity of (10,8,0).
                Vector3 velocity = dir * hForce + Vector3.up * vForce;
                ApplyLaunch(p, velocity);
                Plugin.Log.LogInfo($"[HornLaunch] '{p.GetPlayerName()}' 발사! "
                    + $"vel=({velocity.x:F1}, {velocity.y:F1}, {velocity.z:F1})");
                launchedCount++;
            }

            if (launchedCount > 0)
                Plugin.Log.LogInfo($"[HornLaunch] 총 {launchedCount}명 발사 완료 (체력 {bossHealthPct:F0}%)");
        }

        private static void ApplyLaunch(Player target, Vector3 velocity)
        {
            BossVFXManager.ForceJumpPlayer(target, velocity);
        }
    }

    // 2페이즈 밟기 공격 시 번개 시퀀스 시작
    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    public static class EikthyrPhase2StompPatch
    {
        private static readonly FieldInfo _mCharacter       = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo _attackAnimation  = AccessTools.Field(typeof(Attack), "m_attackAnimation");

        [HarmonyPostfix]
        public static void Postfix(Attack __instance)
        {
            if (!EikthyrSummonConfig.Phase2Enabled.Value) return;

            var bossH = _mCharacter.GetValue(__instance) as Humanoid;
            if (bossH == null || !bossH.IsOwner() || bossH.IsDead()) return;
            if (Utils.GetPrefabName(bossH.gameObject) != "Eikthyr") return;

            float maxHp = bossH.GetMaxHealth();
            if (maxHp <= 0f) return;
            float bossHealthPct = bossH.GetHealth() / maxHp * 100f;
            // Phase two means health at or below this percentage. Above it, stomps behave as
            // usual.
            if (bossHealthPct > EikthyrSummonConfig.Phase2HealthThreshold.Value) return;

            string currentAnim = (_attackAnimation.GetValue(__instance) as string)?.ToLower() ?? "";
            // A null config falls back to "stomp", but an empty name returns before any lightning.
            string stompAnim   = EikthyrSummonConfig.StompAnimName.Value?.ToLower() ?? "stomp";
            if (string.IsNullOrEmpty(stompAnim) || !currentAnim.Contains(stompAnim)) return;

            // Config is a percentage. A value of 40 becomes 0.4, and the sequence starts when
            // Random.value is at most 0.4.
            float chance = EikthyrSummonConfig.LightningProcChance.Value / 100f;
            if (UnityEngine.Random.value > chance) return;

            Plugin.Log.LogInfo($"[Phase2] 번개 공격 발동! 체력 {bossHealthPct:F0}% / 애니메이션: {currentAnim}");
            var co = Plugin.Instance.StartCoroutine(EikthyrLightningSequence.Execute(bossH));
            // Tracked so the death and respawn patches can stop it.
            EikthyrLightningSequence.Track(co);
        }
    }

    // 내 캐릭터가 사망하면 번개 코루틴 전부 취소
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class PlayerDeathCancelLightningPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the death of the locally owned player cancels. Other players dying leaves the
            // sequences running.
            if (!__instance.IsOwner()) return;
            EikthyrLightningSequence.CancelAll();
        }
    }

    // 리스폰 시 번개 코루틴 취소
    [HarmonyPatch(typeof(Player), "SetLocalPlayer")]
    public static class PlayerRespawnCancelLightningPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            // Runs whenever a local player is set, which covers respawn.
            EikthyrLightningSequence.CancelAll();
        }
    }

    // 번개 시퀀스 코루틴 — 범위 안 플레이어 위치에 순차 착탄
    public static class EikthyrLightningSequence
    {
        private const float BossRange = 50f;
        private const float LightningDelay = 0.3f;
        private const string LightningImpactVfx = "lightningAOE";

        /// <summary>
        /// Handles of started sequences, emptied only by CancelAll.
        /// </summary>
        private static readonly List<Coroutine> s_active = new List<Coroutine>();

        public static void Track(Coroutine co) { if (co != null) s_active.Add(co); }

        public static void CancelAll()
        {
            // Stops each tracked handle on the plugin that started it, then empties the list.
            foreach (var co in s_active) if (co != null) Plugin.Instance.StopCoroutine(co);
            if (s_active.Count > 0)
                Plugin.Log.LogInfo($"[Phase2] 코루틴 취소 {s_active.Count}개 (사망 또는 리스폰)");
            s_active.Clear();
        }

        public static IEnumerator Execute(Humanoid boss)
        {
            float startDelay = EikthyrSummonConfig.LightningStartDelay.Value;
            if (startDelay > 0f) yield return new WaitForSeconds(startDelay);

            // Targets are chosen once, after the start delay, around the boss's position at that
            // moment, so players who enter range later are not struck.
            var targets = GetPlayersInRange(boss.transform.position, BossRange);
            if (targets.Count == 0) yield break;

            int count = EikthyrSummonConfig.LightningCount.Value;
            // Each strike picks a random living target from that list, so one player can be hit
            // more than once. The loop ends early if every target has died, and a count of zero or
            // less strikes nothing.
            for (int i = 0; i < count; i++)
            {
                var target = PickAliveTarget(targets);
                if (target == null) break;

                Vector3 pos = target.transform.position;
                // The effect plays at the target's position whether or not the damage lands.
                SpawnVfx(LightningImpactVfx, pos, 2f);

                bool landed = ApplyLightningDamage(target, pos, boss);
                Plugin.Log.LogInfo($"[Phase2] 번개 #{i + 1}/{count} → {target.GetPlayerName()} 위치 착탄 (명중={landed})");

                yield return new WaitForSeconds(LightningDelay);
            }
        }

        private static List<Player> GetPlayersInRange(Vector3 center, float radius)
        {
            float safeRadius = EikthyrSummonConfig.LightningSafeZoneRadius.Value;
            var result = new List<Player>();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead()) continue;
                float dist = Vector3.Distance(p.transform.position, center);
                if (dist > radius) continue;
                // Example: a safe radius of 5 excludes a player 3 units from the boss but keeps
                // one at 20 units. A radius of 0 turns the safe zone off.
                if (safeRadius > 0f && dist <= safeRadius) continue; // 안전구역
                result.Add(p);
            }
            return result;
        }

        private static Player PickAliveTarget(List<Player> players)
        {
            var alive = new List<Player>();
            foreach (var p in players) if (p != null && !p.IsDead()) alive.Add(p);
            if (alive.Count == 0) return null;
            return alive[UnityEngine.Random.Range(0, alive.Count)];
        }

        // 직접 피해 적용
        private static bool ApplyLightningDamage(Character target, Vector3 pos, Character boss)
        {
            float hpBefore = target.GetHealth();

            Vector3 dir = target.transform.position - boss.transform.position;
            dir.y = 0f;
            // A target standing on the boss's position is pushed along its own facing instead.
            if (dir.sqrMagnitude < 0.01f) dir = target.transform.forward;
            dir.Normalize();

            var hit = new HitData();
            hit.m_damage.m_blunt     = EikthyrSummonConfig.LightningDamageBlunt.Value;
            hit.m_damage.m_slash     = EikthyrSummonConfig.LightningDamageSlash.Value;
            hit.m_damage.m_pierce    = EikthyrSummonConfig.LightningDamagePierce.Value;
            hit.m_damage.m_lightning = EikthyrSummonConfig.LightningDamageLightning.Value;
            // 화염 도트 시드: 초당 피해 × 지속시간으로 총량 환산
            float dotMinDmg = EikthyrSummonConfig.LightningDotMinDamage.Value;
            float dotMaxDmg = EikthyrSummonConfig.LightningDotMaxDamage.Value;
            float dotDuration = EikthyrSummonConfig.LightningDotDuration.Value;
            // Example: min 2, max 4 and duration 5 pick a rate such as 3 and seed 15 fire damage.
            // A duration of 0 or less adds no fire.
            float fireSeed = dotDuration > 0f
                ? UnityEngine.Random.Range(dotMinDmg, dotMaxDmg) * dotDuration
                : 0f;
            hit.m_damage.m_fire = fireSeed;

            hit.m_point = pos;
            hit.m_dir = dir;
            hit.m_dodgeable = true;   // 번개는 회피/블록 가능
            hit.m_blockable = true;
            hit.m_pushForce = EikthyrSummonConfig.LightningPushForce.Value;
            hit.m_hitType = HitData.HitType.EnemyHit; // 몬스터 보스가 플레이어를 때리는 피해
            hit.SetAttacker(boss);
            target.Damage(hit);

            // Whether the strike landed is judged only by a drop in health, so a strike that
            // removes no health returns false.
            bool landed = target.GetHealth() < hpBefore;

            // 화염 도트가 상태이상으로 실제 부여됐는지 로그
            if (landed && fireSeed > 0f)
            {
                var seMan = target.GetSEMan();
                // Looks up Burning by its stable name hash to see whether the fire damage actually
                // applied the status effect.
                bool gotBurning = seMan != null && seMan.HaveStatusEffect(StringExtensionMethods.GetStableHashCode("Burning"));
                Plugin.Log.LogInfo($"[Phase2] 화염 시드 {fireSeed:F0} 적용 → Burning 상태이상="
                    + (gotBurning ? "부여됨" : "미부여(임계값 미달 등 — LightningDotMinDamage/MaxDamage 확인 필요)"));
            }

            return landed;
        }

        private static void SpawnVfx(string prefabName, Vector3 pos, float lifetime = 3f)
        {
            // The lifetime is passed straight through. Execute uses 2 seconds.
            BossVFXManager.PlayGlobal(prefabName, pos, lifetime);
        }
    }
}
