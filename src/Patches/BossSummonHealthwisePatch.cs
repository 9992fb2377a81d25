/*
 * Drives boss reinforcement summons from three triggers. Harmony postfixes on Character.RPC_Damage
 * check health steps and a one-time special threshold. Tick, called from elsewhere, fires timer
 * summons for each matching boss. OnDeath patches drop the boss's timer tracker and kill marked
 * summons that belong to the dead boss. Step and special flags are kept through
 * BossSummonZdoState, while timer timing lives in BossSummonState keyed by Unity instance ID. All
 * spawning goes through BossSummonHelper, and a separate class plays transform effects once per
 * boss and trigger key.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// Runs after every damage RPC on any Character; TryGetConfig narrows it to owned, living
    /// bosses with an enabled config.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BossHealthSummonPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try
            {
                if (!BossSummonHelper.TryGetConfig(__instance, out BossConfig cfg)) return;
                // Any trigger mode other than Timer reaches the health-step logic.
                if (cfg.TriggerMode.Value == SummonTriggerMode.Timer) return;

                float max = __instance.GetMaxHealth();
                // Guards the division below against a zero or negative maximum.
                if (max <= 0f) return;

                float hpPct = __instance.GetHealth() / max;
                int stepCount = cfg.HealthStepCount.Value;
                // Health is bucketed into stepCount bands. With 4 steps and 62% health,
                // floor(2.48) gives step 2. Step 4 is reached only at full health, which the next
                // check rejects. A zero step count also returns there.
                int currentStep = Mathf.FloorToInt(hpPct * stepCount);

                if (currentStep >= stepCount) return;
                // Each step fires once per boss, and the flag is set before summoning. A large hit
                // that jumps bands only fires the band it lands in: with 4 steps, dropping from
                // 80% to 30% marks step 1, and step 2 is skipped.
                if (BossSummonZdoState.HasTriggeredStep(__instance, currentStep)) return;
                BossSummonZdoState.MarkTriggeredStep(__instance, currentStep);

                // The label shows the band's lower bound, so step 2 of 4 reads 50.
                float stepHealthPercent = (float)currentStep / stepCount * 100f;
                BossSummonHelper.Summon(__instance, cfg, $"체력 ~{stepHealthPercent:F0}% 단계");
            }
            catch (System.Exception ex)
            {
                // Exceptions are logged and swallowed so they don't escape into the game's damage
                // RPC.
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] BossHealthSummonPatch.Postfix — {ex}");
            }
        }
    }

    /// <summary>
    /// A second, independent postfix on the same RPC; it ignores the trigger mode and fires at most
    /// once per boss.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class BossSpecialSummonPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            try
            {
                if (!BossSummonHelper.TryGetConfig(__instance, out BossConfig cfg)) return;
                if (!cfg.SpecialSummonEnabled.Value) return;
                if (BossSummonZdoState.IsSpecialTriggered(__instance)) return;

                float max = __instance.GetMaxHealth();
                if (max <= 0f) return;

                float hpPct = __instance.GetHealth() / max * 100f;
                // The threshold is compared in percent (0–100), and reaching it exactly triggers.
                if (hpPct > cfg.SpecialSummonHealthThreshold.Value) return;

                // Marked before spawning, so an exception inside SpecialSummon still leaves the
                // flag set and is not retried.
                BossSummonZdoState.MarkSpecialTriggered(__instance);
                Plugin.Log.LogInfo($"[BossSummon:{cfg.DisplayName}] 스페셜 소환 발동! 체력 {hpPct:F1}%");
                BossSummonHelper.SpecialSummon(__instance, cfg);
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[BossAdd:피해경로 안전망] BossSpecialSummonPatch.Postfix — {ex}");
            }
        }
    }

    /// <summary>
    /// Tick scans every character for every enabled config, so its cost grows with configs times
    /// characters.
    /// </summary>
    public static class BossTimerSummonHandler
    {
        public static void Tick()
        {
            foreach (var kvp in BossSummonConfig.All)
            {
                BossConfig cfg = kvp.Value;
                if (!cfg.Enabled.Value) continue;
                if (cfg.TriggerMode.Value == SummonTriggerMode.Health) continue;

                // Iterates a snapshot so changes to the live character list can't break the
                // enumeration.
                foreach (Character c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
                {
                    // Only the owning peer runs timers, matching the ownership check on the damage
                    // path.
                    if (c == null || c.IsDead() || !c.IsOwner()) continue;
                    if (Utils.GetPrefabName(c.gameObject) != cfg.PrefabName) continue;

                    BossSummonTracker tracker = BossSummonState.GetOrCreate(c.GetInstanceID());
                    float now = Time.time;
                    float interval = cfg.TimerInterval.Value;

                    // The first sighting only starts the clock. With a 30 s interval and a boss
                    // first seen at t=100, the first summon comes at t≥130.
                    if (!tracker.TimerInitialized)
                    {
                        tracker.TimerInitialized = true;
                        tracker.LastTimerSummon = now;
                        continue;
                    }

                    if (now - tracker.LastTimerSummon < interval) continue;
                    // Resets to the current time rather than adding the interval, so late ticks
                    // shift later summons. The stamp advances even if Summon then skips for the
                    // max-count cap.
                    tracker.LastTimerSummon = now;

                    BossSummonHelper.Summon(c, cfg, $"타이머 {interval}초");
                }
            }
        }
    }

    /// <summary>
    /// Drops the local timer tracker for configured bosses; the ZDO step and special flags are not
    /// touched here.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossDeathResetPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            if (!BossSummonConfig.All.ContainsKey(prefab)) return;

            BossSummonState.Remove(__instance.GetInstanceID());
            Plugin.Log.LogInfo($"[BossSummon:{prefab}] 사망 → 소환 데이터 초기화");
        }
    }

    /// <summary>
    /// Starts a delayed kill for every marked summon owned by the dying boss.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class BossSummonDeathCleanupPatch
    {
        private const string DeathCleanupEffectName = "fx_summon_skeleton";
        private const float FallbackEffectDuration = 2f;
        /// <summary>
        /// The kill lands at two-thirds of the effect length; the 2 s fallback gives about 1.33 s.
        /// </summary>
        private const float DeathTimingRatio = 2f / 3f;

        public struct DeathState
        {
            public bool IsOwner;
            public ZDOID BossId;
        }

        [HarmonyPrefix]
        public static void Prefix(Character __instance, out DeathState __state)
        {
            // Ownership and ZDOID are captured before OnDeath runs, because the postfix only
            // continues once the ZNetView is no longer valid.
            __state = new DeathState
            {
                IsOwner = __instance.IsOwner(),
                BossId = __instance.GetZDOID(),
            };
        }

        [HarmonyPostfix]
        public static void Postfix(Character __instance, DeathState __state)
        {
            if (!__state.IsOwner) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid()) return;

            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // Eikthyr is processed even without an entry in the summon config.
            if (!BossSummonConfig.All.ContainsKey(prefab) && prefab != "Eikthyr") return;

            ZDOID bossId = __state.BossId;
            int scanned = 0;
            int owned = 0;
            foreach (Character c in new System.Collections.Generic.List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || c == __instance || c.IsDead()) continue;
                // Only characters carrying the summon owner marker are counted; scanned counts all
                // of them, owned counts only this boss's.
                if (!CommonSummonMarker.TryGetOwner(c, out ZDOID owner)) continue;

                scanned++;
                if (owner != bossId) continue;

                // Each owned summon gets its own coroutine hosted on the plugin instance.
                Plugin.Instance.StartCoroutine(DeathCleanupRoutine(c));
                owned++;
            }
            Plugin.Log.LogInfo($"[BossSummon:{prefab}] 보스 사망 — 공용 소환 몬스터 정리 연출 시작 {owned}마리 " +
                $"(표식 있는 전체 {scanned}마리 중 이 보스 소속)");
        }
        private static System.Collections.IEnumerator DeathCleanupRoutine(Character monster)
        {
            // Uses the cached particle-measured length of the cleanup effect.
            float duration = BossSummonHelper.GetEffectDuration(DeathCleanupEffectName, FallbackEffectDuration);
            ZDOID monsterId = monster.GetZDOID();
            BossVFXManager.PlayGlobalAttached(monsterId, DeathCleanupEffectName, duration);

            float deathDelay = duration * DeathTimingRatio;
            float elapsed = 0f;
            // Stops early if the monster is destroyed or dies on its own before the delay ends.
            while (elapsed < deathDelay)
            {
                if (monster == null || monster.IsDead()) yield break;
                elapsed += Time.deltaTime;
                yield return null;
            }

            if (monster == null || monster.IsDead()) yield break;

            BossVFXManager.DetachGlobalAttached(monsterId, DeathCleanupEffectName);
            // A single hit of 1e10 damage kills the monster through the normal damage path.
            monster.Damage(new HitData(1e10f));
        }
    }

    /// <summary>
    /// Plays one-shot boss transformation effects, each gated by its own config toggle.
    /// </summary>
    internal static class BossTransformVFX
    {
        private const string EikthyrTransformVfx = "lightningAOE";
        private const float EikthyrTransformVfxLifetime = 3f;

        private const string ElderTreeTransformVfx = "vfx_gdking_stomp";
        private const string ElderRockTransformVfx = "fx_shaman_fireball_expl";
        private const float ElderTransformVfxLifetime = 3f;

        private const string ModerTransformVfxLightning = "lightningAOE";
        private const string ModerTransformVfxStomp = "fx_eikthyr_stomp";
        private const float ModerTransformVfxLifetime = 5f;

        private const float StompMinSaneRadius = 0.05f;
        private const float StompMaxSaneRadius = 100f;
        private const float StompMaxOffsetFromSpawn = 20f;

        /// <summary>
        /// Only the ZDO owner proceeds, and a per-key ZDO bool makes playAction run once per boss
        /// and key. The flag is set and the ZDO force-sent before playing, so a repeat call sees it
        /// set.
        /// </summary>
        public static void TriggerOnce(Character boss, string triggerKey, System.Action<Character> playAction)
        {
            if (boss == null) return;
            ZNetView nview = boss.GetComponent<ZNetView>();
            ZDO zdo = nview?.GetZDO();
            if (zdo == null || nview == null) return;
            if (!nview.IsOwner()) return;

            string key = "bossadd_transformvfx_" + triggerKey;
            if (zdo.GetBool(key, false)) return;
            zdo.Set(key, true);
            ZDOMan.instance?.ForceSendZDO(boss.GetZDOID());

            playAction(boss);
        }

        public static void PlayEikthyrTransform(Character boss)
        {
            if (!EikthyrSummonConfig.TransformEnabled.Value) return;
            BossVFXManager.PlayGlobalScaled(EikthyrTransformVfx, boss.transform.position, EikthyrTransformVfxLifetime, EikthyrSummonConfig.TransformScale.Value);
            Plugin.Log.LogInfo($"[Eikthyr:변신] '{boss.name}' 위치에 {EikthyrTransformVfx} 1회 재생.");
        }

        public static void PlayElderTreeTransform(Character boss)
        {
            if (!TheElderConfig.TransformEnabled.Value) return;
            BossVFXManager.PlayGlobalScaled(ElderTreeTransformVfx, boss.transform.position, ElderTransformVfxLifetime, TheElderConfig.TransformScale.Value);
            Plugin.Log.LogInfo($"[Elder:변신] '{boss.name}' 위치에 {ElderTreeTransformVfx} 1회 재생.");
        }

        public static void PlayElderRockTransform(Character boss)
        {
            if (!TheElderConfig.TransformEnabled.Value) return;
            BossVFXManager.PlayGlobalScaled(ElderRockTransformVfx, boss.transform.position, ElderTransformVfxLifetime, TheElderConfig.TransformScale.Value);
            Plugin.Log.LogInfo($"[Elder:변신] '{boss.name}' 위치에 {ElderRockTransformVfx} 1회 재생.");
        }

        public static void PlayModerTransform(Character boss)
        {
            if (!ModerConfig.TransformEnabled.Value) return;
            Vector3 pos = boss.transform.position;
            BossVFXManager.PlayGlobal(ModerTransformVfxLightning, pos, ModerTransformVfxLifetime);

            GameObject go = BossVFXManager.SpawnSafe(ModerTransformVfxStomp, pos, Quaternion.identity);
            if (go == null) return;
            UnityEngine.Object.Destroy(go, ModerTransformVfxLifetime);

            // The stomp is scaled toward the boss radius, with a floor of 1 m.
            float targetRadius = Mathf.Max(1f, boss.GetRadius());
            // The scale is applied one frame later by a coroutine; the Destroy scheduled above
            // still ends the object after 5 s.
            Plugin.Instance.StartCoroutine(ApplyStompScaleNextFrame(go, pos, targetRadius));
            Plugin.Log.LogInfo($"[Moder:변신] '{boss.name}' 위치에 {ModerTransformVfxLightning}+{ModerTransformVfxStomp} " +
                $"1회 재생(목표반경={targetRadius:F1}m).");
        }

        private static System.Collections.IEnumerator ApplyStompScaleNextFrame(GameObject go, Vector3 pos, float targetRadius)
        {
            yield return null;
            if (go == null) yield break;

            // A measurement outside 0.05–100 m leaves the effect at its original scale.
            float measured = MeasureHorizontalRadius(go, pos);
            if (measured < StompMinSaneRadius || measured > StompMaxSaneRadius)
            {
                yield break;
            }

            // For example, a 3 m target, a 1.5 m measurement and TransformScale 1 give a factor of
            // 2.
            float factor = targetRadius / measured * ModerConfig.TransformScale.Value;

            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy mode makes every particle system follow the root scale set below;
                // Unity's default Local mode ignores parent scale.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            go.transform.localScale *= factor;
        }

        /// <summary>
        /// Returns the larger horizontal extent of the merged renderer bounds, ignoring renderers
        /// more than 20 m from the spawn point. Bounds of child renderers are preferred over those
        /// that include the root's own renderer, and 0 is returned when nothing qualifies.
        /// </summary>
        private static float MeasureHorizontalRadius(GameObject go, Vector3 expectedPos)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return 0f;

            Bounds? withRoot = null;
            Bounds? childrenOnly = null;
            foreach (Renderer r in renderers)
            {
                Bounds b = r.bounds;
                if (Vector3.Distance(b.center, expectedPos) > StompMaxOffsetFromSpawn) continue;
                if (!withRoot.HasValue) withRoot = b; else { Bounds t = withRoot.Value; t.Encapsulate(b); withRoot = t; }
                if (r.gameObject == go) continue;
                if (!childrenOnly.HasValue) childrenOnly = b; else { Bounds t = childrenOnly.Value; t.Encapsulate(b); childrenOnly = t; }
            }

            Bounds? chosen = childrenOnly ?? withRoot;
            if (!chosen.HasValue) return 0f;

            return Mathf.Max(chosen.Value.extents.x, chosen.Value.extents.z);
        }
    }
}
