/*
 * Runs an owner-side recount of the hive monsters tied to each living queen and turns a shield on
 * or off when that count crosses a configured threshold, announcing each change. Tick writes the
 * shield state through QueenHiveState. VisualTick reads that state back on any client that runs it
 * and drives the particle VFX and QueenLegionShieldVisual. The ApplyDamage prefix scales hits on a
 * shielded queen. The OnDeath patch removes the queen's entries from all static dictionaries and
 * visuals, and on the owner it destroys her remaining nests. All per-queen state is keyed by the
 * Character instance, so an entry stays until that death cleanup removes it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class QueenLegionShieldPatch
    {
        const string QueenPrefab = "SeekerQueen";
        const float RecountInterval = 0.5f;

        /// <summary>
        /// Time of the last recount per queen, which limits recounts to one per RecountInterval.
        /// </summary>
        static readonly Dictionary<Character, float> s_lastRecount = new Dictionary<Character, float>();
        /// <summary>
        /// Shield state from the previous recount; a missing key means the queen has not been
        /// counted yet, which suppresses the first announcement.
        /// </summary>
        static readonly Dictionary<Character, bool> s_lastKnownActive = new Dictionary<Character, bool>();
        /// <summary>
        /// Count from the last recount, which GetCachedHiveMonsterCount reads.
        /// </summary>
        static readonly Dictionary<Character, int> s_lastKnownCount = new Dictionary<Character, int>();

        /// <summary>
        /// Returns 0 if the queen was never recounted or was cleared on death; because Tick writes
        /// only on the owner, other clients see 0.
        /// </summary>
        internal static int GetCachedHiveMonsterCount(Character queen)
        {
            return s_lastKnownCount.TryGetValue(queen, out int c) ? c : 0;
        }

        public static void Tick()
        {
            if (!QueenHiveConfig.Enabled.Value) return;

            // Loops over a copy, so changes to the collection from GetAllCharacters during the
            // loop do not disturb enumeration.
            var all = new List<Character>(Character.GetAllCharacters());
            foreach (var ch in all)
            {
                if (ch == null || ch.IsDead()) continue;
                if (ch.IsPlayer()) continue;
                if (Utils.GetPrefabName(ch.gameObject) != QueenPrefab) continue;
                // Only the owner counts and writes the shield state, so one client decides it for
                // everyone.
                if (!ch.IsOwner()) continue;

                float now = Time.time;
                // Example: last recount at 10.0s, so now 10.3 is skipped and 10.5 recounts.
                if (s_lastRecount.TryGetValue(ch, out float last) && now - last < RecountInterval) continue;
                s_lastRecount[ch] = now;

                int count = QueenHiveState.CountLiveHiveMonsters(ch.GetZDOID());
                // The threshold is inclusive, so with a threshold of 5 a count of 5 turns the
                // shield on.
                bool active = count >= QueenHiveConfig.ShieldThreshold.Value;

                // hadPrev is false both with no entry and with a stored false; firstTick tells
                // these cases apart.
                bool hadPrev = s_lastKnownActive.TryGetValue(ch, out bool prev) && prev;
                bool firstTick = !s_lastKnownActive.ContainsKey(ch);
                s_lastKnownActive[ch] = active;
                s_lastKnownCount[ch] = count;

                // Writes the shared state only when it differs from what is stored.
                if (active != QueenHiveState.GetShieldActive(ch))
                    QueenHiveState.SetShieldActive(ch, active);

                // Announces only real transitions seen after the first count, so a queen first
                // counted with her shield already up or down gets no message.
                if (!firstTick && active != hadPrev)
                {
                    if (active)
                    {
                        DevLog.Info($"[퀸군단] 군단의 방패 활성 — 소환 몬스터 {count}/{QueenHiveConfig.ShieldThreshold.Value}.");
                        // An empty configured message turns this announcement off; otherwise
                        // Resolve gets the configured text plus Korean and English fallbacks.
                        if (!string.IsNullOrEmpty(QueenHiveConfig.ShieldActivateMessage.Value))
                            BossMessageQueue.Show(QueenMessageLocalization.Resolve(QueenHiveConfig.ShieldActivateMessage.Value, "우린 군단이다.", "We are the Legion."));
                    }
                    else
                    {
                        DevLog.Info($"[퀸군단] 군단의 방패 해제 — 소환 몬스터 {count}/{QueenHiveConfig.ShieldThreshold.Value}.");
                        if (!string.IsNullOrEmpty(QueenHiveConfig.ShieldDeactivateMessage.Value))
                            BossMessageQueue.Show(QueenMessageLocalization.Resolve(QueenHiveConfig.ShieldDeactivateMessage.Value, "군단의 방패가 깨졌다.", "The Legion's shield has shattered."));
                    }
                }
            }
        }

        /// <summary>
        /// Has no owner check and no throttle, so visuals follow the shared shield state on every
        /// client that calls it; a dead queen counts as inactive, which removes her effects.
        /// </summary>
        public static void VisualTick()
        {
            if (!QueenHiveConfig.Enabled.Value) return;

            var all = new List<Character>(Character.GetAllCharacters());
            foreach (var ch in all)
            {
                if (ch == null) continue;
                if (ch.IsPlayer()) continue;
                if (Utils.GetPrefabName(ch.gameObject) != QueenPrefab) continue;

                bool active = !ch.IsDead() && QueenHiveState.GetShieldActive(ch);

                ApplyShieldVfx(ch, active);
                QueenLegionShieldVisual.Apply(ch, active);
            }
        }

        /// <summary>
        /// Spawns the effect once when the shield turns on and destroys it when it turns off; a
        /// destroyed entry counts as absent, so it is spawned again.
        /// </summary>
        static void ApplyShieldVfx(Character queen, bool active)
        {
            bool hasVfx = s_shieldVfx.TryGetValue(queen, out GameObject existing) && existing != null;

            if (active && !hasVfx)
            {
                string prefabName = QueenHiveConfig.ShieldVFX.Value;
                // An empty prefab name means no particle effect.
                if (string.IsNullOrEmpty(prefabName)) return;

                GameObject fx = BossVFXManager.SpawnSafe(prefabName, queen.transform.position, Quaternion.identity);
                if (fx == null) return;

                // Makes every particle system loop with no stop action, so the effect keeps
                // playing while the shield holds.
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    main.loop = true;
                    main.stopAction = ParticleSystemStopAction.None;
                }

                // Keeping world position leaves the effect where it spawned, at the queen, and
                // then it moves with her.
                fx.transform.SetParent(queen.transform, true);
                // A scale of at least 0.01 stops a zero or negative setting from collapsing or
                // mirroring the effect.
                fx.transform.localScale = Vector3.one * Mathf.Max(0.01f, QueenHiveConfig.ShieldVFXScale.Value);
                s_shieldVfx[queen] = fx;
            }
            else if (!active && hasVfx)
            {
                BossVFXManager.SafeDestroy(existing, 0f);
                s_shieldVfx.Remove(queen);
            }
        }

        static readonly Dictionary<Character, GameObject> s_shieldVfx = new Dictionary<Character, GameObject>();

        /// <summary>
        /// Runs before ApplyDamage on every Character and acts only on a living, non-player queen
        /// whose shield is on; it has no owner check.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        internal static class DamageMultiplierPatch
        {
            [HarmonyPrefix]
            public static void Prefix(Character __instance, HitData hit)
            {
                // Any exception is logged and swallowed, so the hit still goes through unmodified.
                try
                {
                    if (__instance.IsPlayer()) return;
                    if (!QueenHiveConfig.Enabled.Value) return;
                    if (Utils.GetPrefabName(__instance.gameObject) != QueenPrefab) return;
                    if (__instance.IsDead()) return;
                    if (hit == null) return;
                    if (!QueenHiveState.GetShieldActive(__instance)) return;

                    // A negative setting becomes 0 rather than a negative factor; for example,
                    // 0.25 leaves a quarter of the damage.
                    float mult = Mathf.Max(0f, QueenHiveConfig.ShieldDamageMultiplier.Value);
                    hit.ApplyModifier(mult);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[BossAdd:피해경로 안전망] QueenLegionShieldPatch.DamageMultiplierPatch.Prefix — {e}");
                }
            }
        }

        /// <summary>
        /// The prefix takes the queen check, ownership and ZDOID before OnDeath runs and passes
        /// them to the postfix through Harmony's __state.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class QueenDeathCleanupPatch
        {
            public struct DeathState
            {
                public bool WasQueen;
                public bool IsOwner;
                public ZDOID QueenId;
            }

            [HarmonyPrefix]
            public static void Prefix(Character __instance, out DeathState __state)
            {
                __state = new DeathState
                {
                    WasQueen = !__instance.IsPlayer() && Utils.GetPrefabName(__instance.gameObject) == QueenPrefab,
                    IsOwner = __instance.IsOwner(),
                    QueenId = __instance.GetZDOID()
                };
            }

            [HarmonyPostfix]
            public static void Postfix(Character __instance, DeathState __state)
            {
                if (!__state.WasQueen) return;

                // This cleanup runs on every client, because caches and visuals may exist wherever
                // the ticks ran.
                s_lastRecount.Remove(__instance);
                s_lastKnownActive.Remove(__instance);
                s_lastKnownCount.Remove(__instance);

                QueenTunnelPatch.ClearState(__instance);
                QueenDevForceTunnelHandler.ClearState(__instance);

                // Destroys the effect only if it still exists, and removes the key either way.
                if (s_shieldVfx.TryGetValue(__instance, out GameObject shieldFx))
                {
                    if (shieldFx != null) BossVFXManager.SafeDestroy(shieldFx, 0f);
                }
                s_shieldVfx.Remove(__instance);
                QueenLegionShieldVisual.ClearState(__instance);

                // Only the client that owned the queen destroys her nests, so each network destroy
                // is sent from one place.
                if (!__state.IsOwner) return;

                var liveNests = QueenHiveState.FindLiveNestsOf(__state.QueenId);
                // A nest without a ZNetView is skipped by the null-conditional call.
                foreach (var nest in liveNests)
                    nest.GetComponent<ZNetView>()?.Destroy();

                if (liveNests.Count > 0)
                    DevLog.Info($"[퀸군단] 퀸 사망 — 남은 둥지 {liveNests.Count}개 즉시 정리.");
            }
        }
    }
}
