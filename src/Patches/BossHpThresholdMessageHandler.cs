/*
 * Shows a one-time message when a boss's health first falls to a configured percentage, for the
 * bosses and abilities listed in a fixed table. Tick runs at most every half second. It reads each
 * entry's threshold and text from config through delegates, then scans all living characters whose
 * prefab matches. That a message was shown is stored as a bool on the boss's ZDO under the entry's
 * flag key. The owning client sets this flag and forces the ZDO to be sent, so clients that see
 * the flag skip that boss. A local set prevents repeats on this client before the flag arrives.
 */
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BossHpThresholdMessageHandler
    {
        private const float TickInterval = 0.5f;
        private static float s_nextTick = 0f;

        /// <summary>
        /// Each row pairs a prefab name with a ZDO flag key and two delegates, so config values are
        /// read fresh on every tick. A prefab can have several rows, one per threshold.
        /// </summary>
        private static readonly (string Name, string FlagKey, System.Func<float> GetThreshold, System.Func<string> GetText)[]
            s_entries = new[]
            {
                ("Eikthyr", "bossadd_hpmsg_eikthyr_hornlaunch", (System.Func<float>)(() => EikthyrSummonConfig.HornLaunchHealthThreshold.Value), (System.Func<string>)(() => EikthyrSummonConfig.HornLaunchHPThresholdMessage.Value)),
                ("Eikthyr", "bossadd_hpmsg_eikthyr_phase2", (System.Func<float>)(() => EikthyrSummonConfig.Phase2HealthThreshold.Value), (System.Func<string>)(() => EikthyrSummonConfig.Phase2HPThresholdMessage.Value)),
                ("Eikthyr", "bossadd_hpmsg_eikthyr_specialsummon", (System.Func<float>)(() => EikthyrSummonConfig.SpecialSummonHealthThreshold.Value), (System.Func<string>)(() => EikthyrSummonConfig.SpecialSummonHPThresholdMessage.Value)),
                ("gd_king", "bossadd_hpmsg_elder_rockthrow", (System.Func<float>)(() => TheElderConfig.RockThrowHealthThreshold.Value), (System.Func<string>)(() => TheElderConfig.RockThrowHPThresholdMessage.Value)),
                ("gd_king", "bossadd_hpmsg_elder_treespawn", (System.Func<float>)(() => TheElderConfig.TreeSpawnHealthThreshold.Value), (System.Func<string>)(() => TheElderConfig.TreeSpawnHPThresholdMessage.Value)),
                ("Bonemass", "bossadd_hpmsg_bonemass_split", (System.Func<float>)(() => BonemassConfig.SplitHealthThreshold.Value), (System.Func<string>)(() => BonemassConfig.SplitHPThresholdMessage.Value)),
                ("Bonemass", "bossadd_hpmsg_bonemass_bonusspawn", (System.Func<float>)(() => BonemassConfig.BonusSpawnHealthThreshold.Value), (System.Func<string>)(() => BonemassConfig.BonusSpawnHPThresholdMessage.Value)),
                ("GoblinKing", "bossadd_hpmsg_yagluth_beam", (System.Func<float>)(() => YagluthConfig.BeamHPThreshold.Value), (System.Func<string>)(() => YagluthConfig.BeamHPThresholdMessage.Value)),
                ("GoblinKing", "bossadd_hpmsg_yagluth_curse", (System.Func<float>)(() => YagluthConfig.CurseHPThreshold.Value), (System.Func<string>)(() => YagluthConfig.CurseHPThresholdMessage.Value)),
                ("GoblinKing", "bossadd_hpmsg_yagluth_meteor", (System.Func<float>)(() => YagluthConfig.MeteorHPThreshold.Value), (System.Func<string>)(() => YagluthConfig.MeteorHPThresholdMessage.Value)),
                ("GoblinKing", "bossadd_hpmsg_yagluth_forcedpattern", (System.Func<float>)(() => YagluthConfig.ForcedPatternHPThreshold.Value), (System.Func<string>)(() => YagluthConfig.ForcedPatternHPThresholdMessage.Value)),
                ("Dragon", "bossadd_hpmsg_moder_airbreath", (System.Func<float>)(() => ModerConfig.AirBreathHPThreshold.Value), (System.Func<string>)(() => ModerConfig.AirBreathHPThresholdMessage.Value)),
                ("Dragon", "bossadd_hpmsg_moder_fear", (System.Func<float>)(() => ModerConfig.FearHPThreshold.Value), (System.Func<string>)(() => ModerConfig.FearHPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_undermine", (System.Func<float>)(() => QueenAdditionsConfig.UndermineHPThreshold.Value), (System.Func<string>)(() => QueenAdditionsConfig.UndermineHPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_acidpool", (System.Func<float>)(() => QueenAdditionsConfig.AcidPoolHPThreshold.Value), (System.Func<string>)(() => QueenAdditionsConfig.AcidPoolHPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_roarknockback", (System.Func<float>)(() => QueenAdditionsConfig.RoarKnockbackHPThreshold.Value), (System.Func<string>)(() => QueenAdditionsConfig.RoarKnockbackHPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_acidscatter", (System.Func<float>)(() => QueenAdditionsConfig.AcidScatterHPThreshold.Value), (System.Func<string>)(() => QueenAdditionsConfig.AcidScatterHPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_thornfrenzy", (System.Func<float>)(() => QueenThornFrenzyConfig.HPThreshold.Value), (System.Func<string>)(() => QueenThornFrenzyConfig.HPThresholdMessage.Value)),
                ("SeekerQueen", "bossadd_hpmsg_queen_venomparalysis", (System.Func<float>)(() => QueenVenomParalysisConfig.HPThreshold.Value), (System.Func<string>)(() => QueenVenomParalysisConfig.HPThresholdMessage.Value)),
            };

        /// <summary>
        /// Entries are keyed by the character component's instance ID plus the flag key, so the
        /// same message still shows for a different boss instance.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<(int, string)> s_locallyShown =
            new System.Collections.Generic.HashSet<(int, string)>();

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            s_nextTick = Time.time + TickInterval;

            foreach ((string prefabName, string flagKey, System.Func<float> getThreshold, System.Func<string> getText) in s_entries)
            {
                float threshold = getThreshold();
                // A threshold of 100 or more disables the entry and skips the character scan for
                // it.
                if (threshold >= 100f)
                {
                    continue;
                }

                string message = getText();

                foreach (var character in Character.GetAllCharacters())
                {
                    if (character == null || character.IsDead()) continue;
                    if (Utils.GetPrefabName(character.gameObject) != prefabName) continue;

                    var nview = character.GetComponent<ZNetView>();
                    if (nview == null) continue;
                    var zdo = nview.GetZDO();
                    if (zdo == null) continue;

                    var key = (character.GetInstanceID(), flagKey);
                    // Once the flag is set on the ZDO, this boss is ignored for this entry on any
                    // client that sees the flag.
                    if (zdo.GetBool(flagKey)) continue;

                    float max = character.GetMaxHealth();
                    if (max <= 0f) continue;
                    float hpPct = character.GetHealth() / max * 100f;
                    // The comparison uses absolute health: with max 2000 and threshold 40, the
                    // entry fires once health is at most 800. hpPct above is used only for the
                    // log.
                    if (character.GetHealth() > max * (threshold / 100f)) continue;

                    // Only the owner writes the flag, then forces the ZDO to be sent so peers
                    // learn of it without waiting for a normal sync.
                    if (character.IsOwner())
                    {
                        zdo.Set(flagKey, true);
                        ZDOMan.instance?.ForceSendZDO(character.GetZDOID());
                    }

                    // Non-owners show the message too. HashSet.Add returns false for a key already
                    // present, so each character and flag key shows once here even while the ZDO
                    // flag is unset. An empty message still sets the flag but shows nothing.
                    if (!string.IsNullOrEmpty(message) && s_locallyShown.Add(key))
                    {
                        BossMessageQueue.Show(message);
                        Plugin.Log.LogInfo(
                            $"[{prefabName}:HP%도달] '{message}' (체력 {hpPct:F1}% ≤ {threshold:F0}%)");
                    }
                }
            }
        }
    }
}
