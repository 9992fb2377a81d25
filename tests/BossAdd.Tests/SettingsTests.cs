using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using bossadd;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>
    /// The settings a player sees before any fight: bossadd.cfg, its migrations and cleanup, and the names
    /// and descriptions in two languages. "Next start" runs Plugin.Awake's config part on a new ConfigFile.
    /// </summary>
    [Collection("game")]
    public class SettingsTests : WorldTest
    {
        private readonly string _path = Path.Combine(Path.GetTempPath(), "bossadd-settings-" + Guid.NewGuid().ToString("N"), "bossadd.cfg");
        private bool _restarted;

        private static string LiveFile => File.ReadAllText(Path.Combine(Host.ConfigDir, "bossadd.cfg"));

        [Fact]
        public void C2_ConfigFileWrittenWithDescriptionsAndEditedValuesReadBackClamped()
        {
            string file = LiveFile;
            var entries = Plugin.ConfigFile.Select(kv => kv.Value).ToList();
            Assert.True(entries.Count > 470, "bound entries: " + entries.Count);
            foreach (ConfigEntryBase e in entries)
            {
                string section = Edit(file, e.Definition.Section);
                Assert.Contains($"## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n", section);
                Assert.Contains($"\n{e.Definition.Key} = {e.GetSerializedValue()}\n", section);
            }
            Assert.True(entries.Count(e => e.Definition.Key.StartsWith("(Divider) ")) > 20);

            // The player edits the file; the next start reads it back, clamped to each setting's limits.
            string edited = Edit(file, "Eikthyr", ("(Boss Stat) HealthMultiplier", "500"), ("(Boss Stat) MoveSpeedMultiplier", "2.5"),
                ("(Boss Stat) AttackSpeedMultiplier", "fast"), ("(Summon) TriggerMode", "timer"));
            edited = Edit(edited, "Bonemass", ("(Mini Resist) Blunt", "Weak"), ("(Mini Resist) Slash", "Sturdy"));
            NextStart(edited);
            BossStatEntry eikthyr = BossStatConfig.All["Eikthyr"];
            Assert.Equal(100f, eikthyr.HealthMultiplier.Value);
            Assert.Equal(2.5f, eikthyr.MoveSpeedMultiplier.Value);
            Assert.Equal(1f, eikthyr.AttackSpeedMultiplier.Value);
            Assert.Equal(SummonTriggerMode.Timer, EikthyrSummonConfig.TriggerMode.Value);
            Assert.Equal("Weak", BonemassConfig.MiniResistBlunt.Value);
            Assert.Equal("Inherit", BonemassConfig.MiniResistSlash.Value);
            Assert.Contains("\n(Boss Stat) HealthMultiplier = 100\n", Edit(File.ReadAllText(_path), "Eikthyr"));

            // The game then holds the value read back: Eikthyr spawns with a hundredfold health.
            float baseHealth = ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Character>().m_health;
            Character boss = Host.Spawn("Eikthyr", Player.transform.position + Vector3.forward * 10f);
            Assert.Equal(baseHealth * 100f, boss.GetMaxHealth(), 1);
        }

        [Fact]
        public void C3_OldDefaultsMigratedOnceAndPlayerValuesKept()
        {
            NextStart("[The Queen]\n(HP Summon) HPStep = 25\n(Timer Summon) Enabled = true\n(Shadow Tick) ForcedRoarVanillaSummon = false\n"
                + "(Thorn Frenzy) WarnTime = 0.5\n(Undermine) Radius = 5\n(Undermine) HPThreshold = 60\n(Undermine) BurstVFX = fx_rock_hit\n"
                + "(Acid Pool) StatusEffectName = 산성 웅덩이\n(Legion) BroodMorphWarnTime = 3\n");
            Assert.Equal(10f, QueenConfig.BroodHPStep.Value);
            Assert.False(QueenConfig.BroodTimerEnabled.Value);
            Assert.True(QueenShadowTickConfig.ForcedRoarVanillaSummon.Value);
            Assert.Equal(0.3f, QueenThornFrenzyConfig.WarnTime.Value);
            Assert.True(Host.Logged("[그림자진드기:강제포효] ForcedRoarVanillaSummon 저장값(false)"));
            Assert.True(Host.Logged("[퀸가시난무] WarnTime 저장값(0.5)"));
            Assert.Equal(15f, QueenAdditionsConfig.UndermineRadius.Value);
            Assert.Equal(60f, QueenAdditionsConfig.UndermineHPThreshold.Value);
            Assert.Equal("vfx_gdking_stomp", QueenAdditionsConfig.UndermineBurstVFX.Value);
            Assert.Equal("", QueenAdditionsConfig.AcidPoolStatusEffectName.Value);
            Assert.Equal(5f, QueenHiveConfig.BroodMorphWarnTime.Value);
            string saved = File.ReadAllText(_path);
            Assert.Equal(3, Regex.Matches(saved, @"^\(Migration\) (QueenConfig\.v123|ShadowTick\.ForcedRoar|ThornFrenzy\.WarnTime).* = true$", RegexOptions.Multiline).Count);
            Assert.Contains("\n(HP Summon) HPStep = 10\n", saved);

            // The player picks the old values again: the one-time migrations leave them, the every-load swaps do not.
            lock (Host.Log) Host.Log.Clear();
            NextStart(Edit(saved, "The Queen", ("(HP Summon) HPStep", "25"), ("(Timer Summon) Enabled", "true"),
                ("(Shadow Tick) ForcedRoarVanillaSummon", "false"), ("(Thorn Frenzy) WarnTime", "0.5"), ("(Undermine) Radius", "5")));
            Assert.Equal(25f, QueenConfig.BroodHPStep.Value);
            Assert.True(QueenConfig.BroodTimerEnabled.Value);
            Assert.False(QueenShadowTickConfig.ForcedRoarVanillaSummon.Value);
            Assert.Equal(0.5f, QueenThornFrenzyConfig.WarnTime.Value);
            Assert.False(Host.Logged("1회성 교체함"));
            Assert.Equal(15f, QueenAdditionsConfig.UndermineRadius.Value);
        }

        [Fact]
        public void C4_ObsoleteQueenKeysRemovedOnStart()
        {
            NextStart("[Moder]\n(Poison Field) Enabled = true\n[The Queen]\n(Poison Field) Enabled = true\n(Lurker Spikes) Damage = 40\n"
                + "(Divider) LS1 = false\n(My Own) Thing = 7\n");
            Assert.True(Host.Logged("[설정 정리] 고아 설정 3개 제거 — [The Queen] (Poison Field) Enabled, [The Queen] (Lurker Spikes) Damage, [The Queen] (Divider) LS1."));
            string queen = Edit(File.ReadAllText(_path), "The Queen");
            Assert.DoesNotMatch(@"\((Poison Field|Lurker Spikes)\)|LS1", queen);
            Assert.Contains("\n(My Own) Thing = 7\n", queen);
            Assert.Contains("\n(Poison Field) Enabled = true\n", Edit(File.ReadAllText(_path), "Moder"));

            // A clean file is left as it is on the start after.
            lock (Host.Log) Host.Log.Clear();
            NextStart(File.ReadAllText(_path));
            Assert.False(Host.Logged("[설정 정리]"));
        }

        [Fact]
        public void C5_DescriptionsAndNamesInEnglishAndKorean()
        {
            Assert.Contains("[BossAdd] Localization loaded: en (432 keys)", Host.StartupLog);
            Assert.DoesNotContain(Host.StartupLog, l => l.Contains("번역 누락"));
            Dictionary<ConfigDefinition, string> english = Plugin.ConfigFile.ToDictionary(kv => kv.Key, kv => kv.Value.Description.Description);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.ConfigFile)
            {
                Assert.True(english[kv.Key].Contains(' '), "raw key as description: " + kv.Key);
                ConfigurationManagerAttributes attrs = Attrs(kv.Value);
                if (attrs.Browsable != false && !attrs.HideSettingName) Assert.Equal(kv.Key.Key, attrs.DispName);
            }

            string language = PlayerPrefs.GetString("language", "English");
            try
            {
                PlayerPrefs.SetString("language", "Korean");
                ConfigFile korean = NextStart(LiveFile);
                Assert.True(Host.Logged("[BossAdd] Localization loaded: ko (432 keys)"));
                Assert.False(Host.Logged("번역 누락"));
                var hangul = new Regex(@"^\([^)]*[가-힣][^)]*\) .*[가-힣]");
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in korean)
                {
                    string desc = kv.Value.Description.Description;
                    Assert.True(desc != english[kv.Key] && Regex.IsMatch(desc, "[가-힣]"), "no Korean description: " + kv.Key);
                    ConfigurationManagerAttributes attrs = Attrs(kv.Value);
                    if (attrs.Browsable != false && !attrs.HideSettingName) Assert.Matches(hangul, attrs.DispName);
                    else Assert.Null(attrs.DispName);
                }
                Assert.Equal("(보스 스탯) 체력 배율", Attrs(korean[new ConfigDefinition("Eikthyr", "(Boss Stat) HealthMultiplier")]).DispName);
                Assert.StartsWith("(유충 변태) ", Attrs(korean[new ConfigDefinition("The Queen", "(Legion) BroodMorphTime")]).DispName);
            }
            finally
            {
                PlayerPrefs.SetString("language", language);
                LocalizationManager.Init();
            }
        }

        [Fact]
        public void C6_LanguageSwitchRecomputesNamesAndMessages()
        {
            Set(DevLogConfig.Enabled, true);
            bool noticeBefore = (bool)AccessTools.Field(typeof(ConfigDisplayLocalization), "s_configManagerMissingLogged").GetValue(null);
            ConfigurationManagerAttributes health = Attrs(Plugin.ConfigFile[new ConfigDefinition("Eikthyr", "(Boss Stat) HealthMultiplier")]);
            try
            {
                Localization.instance.SetLanguage("Korean");
                Assert.True(LocalizationManager.IsKorean);
                Assert.Equal("(보스 스탯) 체력 배율", health.DispName);
                // Minimap and Chat both hook the switch, so the messages are re-run twice.
                Assert.Equal(2, Host.CountLogged("현재 언어=한국어, 저장값='" + QueenHiveConfig.ShieldActivateMessage.Value + "' → 표시='우린 군단이다.'"));
                Localization.instance.SetLanguage("English");
                Assert.False(LocalizationManager.IsKorean);
                Assert.Equal("(Boss Stat) HealthMultiplier", health.DispName);
                Assert.Equal(2, Host.CountLogged("현재 언어=영어(그 외 포함), 저장값='" + QueenHiveConfig.ShieldActivateMessage.Value + "' → 표시='We are the Legion.'"));
                Assert.Equal(noticeBefore ? 0 : 1, Host.CountLogged("ConfigurationManager 미설치"));
            }
            finally
            {
                if (LocalizationManager.IsKorean) Localization.instance.SetLanguage("English");
            }
        }

        /// <summary>
        /// The plugin's next start on a file holding <paramref name="text"/>: what Plugin.Awake does with its
        /// ConfigFile, on a new one. The config classes point at it until Dispose binds them back.
        /// </summary>
        private ConfigFile NextStart(string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text);
            var cfg = new ConfigFile(_path, true);
            _restarted = true;
            LocalizationManager.Init();
            BindAll(cfg);
            AccessTools.Method("bossadd.OrphanConfigCleaner:Clean").Invoke(null, new object[] { cfg });
            ConfigDisplayLocalization.ApplyDisplayNames(cfg);
            LocalizationManager.WarnMissingDescriptions();
            return cfg;
        }

        /// <summary>The Bind calls of Plugin.Awake, in its order.</summary>
        private static void BindAll(ConfigFile cfg)
        {
            HPThresholdLatchConfig.Bind(cfg);
            BossStatConfig.Bind(cfg);
            EikthyrSummonConfig.Bind(cfg);
            BossSummonConfig.Bind(cfg);
            TheElderConfig.Bind(cfg);
            BonemassConfig.Bind(cfg);
            ModerConfig.Bind(cfg);
            YagluthConfig.Bind(cfg);
            QueenConfig.Bind(cfg);
            QueenHiveConfig.Bind(cfg);
            QueenAdditionsConfig.Bind(cfg);
            QueenThornFrenzyConfig.Bind(cfg);
            QueenVenomParalysisConfig.Bind(cfg);
            QueenShadowTickConfig.Bind(cfg);
            QueenSlapTempoConfig.Bind(cfg);
            DevLogConfig.Bind(cfg);
        }

        /// <summary>Section <paramref name="section"/> of a cfg text with the given values replaced (or just the section).</summary>
        private static string Edit(string text, string section, params (string key, string value)[] values)
        {
            int start = text.IndexOf("[" + section + "]\n", StringComparison.Ordinal);
            int end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            if (end < 0) end = text.Length;
            string part = text.Substring(start, end - start);
            if (values.Length == 0) return part;
            foreach (var (key, value) in values)
            {
                part = Regex.Replace(part, "^" + Regex.Escape(key + " = ") + ".*$", key + " = " + value, RegexOptions.Multiline);
            }
            return text.Substring(0, start) + part + text.Substring(end);
        }

        private static ConfigurationManagerAttributes Attrs(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();

        public override void Dispose()
        {
            if (_restarted)
            {
                // Bind on the plugin's own file returns its entries, so the config classes point back at them.
                BindAll(Plugin.ConfigFile);
                Directory.Delete(Path.GetDirectoryName(_path), true);
            }
            base.Dispose();
        }
    }
}
