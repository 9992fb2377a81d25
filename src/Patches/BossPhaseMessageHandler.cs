/*
 * Shows a per-boss phase message whenever a listed boss's health drops to or below its configured
 * percentage, checked every half second. State is local to this client. s_messageSent holds the
 * GameObject instance IDs whose message has been shown. An ID is removed when the boss dies or its
 * health rises back above the threshold, so the message can appear more than once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BossPhaseMessageHandler
    {
        private const float TickInterval = 0.5f;
        private static float s_nextTick = 0f;

        private static readonly HashSet<int> s_messageSent = new HashSet<int>();

        private static readonly (string PrefabName, System.Func<string> GetText, System.Func<float> GetThreshold)[] s_bosses =
        {
            ("Eikthyr", () => EikthyrSummonConfig.PhaseMessage.Value, () => EikthyrSummonConfig.PhaseMessageHP.Value),
            ("Bonemass", () => BonemassConfig.PhaseMessage.Value,    () => BonemassConfig.PhaseMessageHP.Value),
            ("gd_king",  () => TheElderConfig.PhaseMessage.Value,    () => TheElderConfig.PhaseMessageHP.Value),
            ("Dragon",   () => ModerConfig.PhaseMessage.Value,       () => ModerConfig.PhaseMessageHP.Value),
        };

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            s_nextTick = Time.time + TickInterval;

            foreach (var (prefabName, getText, getThreshold) in s_bosses)
            {
                string message = getText();
                // An empty message disables that boss's entry for this tick.
                if (string.IsNullOrEmpty(message)) continue;
                float threshold = getThreshold();

                foreach (var character in Character.GetAllCharacters())
                {
                    if (character == null) continue;
                    if (Utils.GetPrefabName(character.gameObject) != prefabName) continue;

                    int instanceId = character.gameObject.GetInstanceID();
                    float max = character.GetMaxHealth();
                    if (max <= 0f) continue;

                    if (character.IsDead())
                    {
                        s_messageSent.Remove(instanceId);
                        continue;
                    }

                    float hpPct = character.GetHealth() / max * 100f;

                    // This re-arms after healing: with threshold 50, falling to 49 shows the
                    // message, healing to 51 clears it, and falling again shows it again.
                    if (s_messageSent.Contains(instanceId) && hpPct > threshold)
                    {
                        s_messageSent.Remove(instanceId);
                    }

                    if (!s_messageSent.Contains(instanceId) && hpPct <= threshold)
                    {
                        s_messageSent.Add(instanceId);
                        BossMessageQueue.Show(message);
                        Plugin.Log.LogInfo(
                            $"[{prefabName}:PhaseMessage] '{message}' (체력 {hpPct:F1}%)");
                    }
                }
            }
        }
    }
}
