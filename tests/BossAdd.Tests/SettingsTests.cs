/*
 * Checks what a player sees in bossadd.cfg before any fight: descriptions and types, edited values
 * clamped or replaced on the next start, one-time and every-load migrations, removal of obsolete
 * keys, and names and descriptions in English and Korean. NextStart writes a cfg text into a
 * folder of this test's own and runs the built example.dll there as a separate process. It returns
 * the output, and the saved file is then read back from CfgPath. Edit and Value work on the raw
 * text of one section, so the checks compare what was written to disk, not the in-memory entries.
 * Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using bossadd;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace BossAdd.Tests
{
    /// <summary>
    /// The settings a player sees before any fight: bossadd.cfg, its migrations and cleanup, and the names
    /// and descriptions in two languages. "Next start" is the built example started again in a folder of
    /// this test's own, on a bossadd.cfg the test wrote: the plugin's own start, read back from its log and file.
    /// </summary>
    [Collection("game")]
    public class SettingsTests : WorldTest
    {
        /// <summary>
        /// The new GUID gives each test instance its own folder. xUnit creates an instance per
        /// test, so two tests never share a cfg file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bossadd-settings-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Follows the BepInEx layout under the working directory that NextStart gives the example
        /// process.
        /// </summary>
        private string CfgPath => Path.Combine(_folder, "BepInEx", "config", "bossadd.cfg");

        /// <summary>
        /// The file written by the host's own plugin, not by a NextStart run.
        /// </summary>
        private static string LiveFile => File.ReadAllText(Path.Combine(Host.ConfigDir, "bossadd.cfg"));

        [Fact]
        public void C2_ConfigFileWrittenWithDescriptionsAndEditedValuesReadBackClamped()
        {
            string file = LiveFile;
            var entries = Plugin.ConfigFile.Select(kv => kv.Value).ToList();
            // A sanity floor on the number of bound entries, so an empty or partial binding fails
            // at once.
            Assert.True(entries.Count > 470, "bound entries: " + entries.Count);
            foreach (ConfigEntryBase e in entries)
            {
                // Called with no values, Edit returns just the section text, from its header up to
                // the next header.
                string section = Edit(file, e.Definition.Section);
                // Each entry's description line and setting-type line must appear together, in the
                // form BepInEx writes them, inside the entry's own section.
                Assert.Contains($"## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n", section);
                Assert.Contains($"\n{e.Definition.Key} = {e.GetSerializedValue()}\n", section);
            }
            // Divider entries are real bound keys and are counted as such.
            Assert.True(entries.Count(e => e.Definition.Key.StartsWith("(Divider) ")) > 20);

            // The player edits the file; the next start reads it back, clamped to each setting's limits.
            string edited = Edit(file, "Eikthyr", ("(Boss Stat) HealthMultiplier", "500"), ("(Boss Stat) MoveSpeedMultiplier", "2.5"),
                ("(Boss Stat) AttackSpeedMultiplier", "fast"), ("(Summon) TriggerMode", "timer"));
            edited = Edit(edited, "Bonemass", ("(Mini Resist) Blunt", "Weak"), ("(Mini Resist) Slash", "Sturdy"));
            string log = NextStart(edited);
            string saved = File.ReadAllText(CfgPath);
            // 500 is clamped down to the allowed maximum of 100.
            Assert.Equal("100", Value(saved, "Eikthyr", "(Boss Stat) HealthMultiplier"));
            Assert.Equal("2.5", Value(saved, "Eikthyr", "(Boss Stat) MoveSpeedMultiplier"));
            // "fast" cannot be parsed, so the value written back is 1.
            Assert.Equal("1", Value(saved, "Eikthyr", "(Boss Stat) AttackSpeedMultiplier"));
            // The lower-case name is read as the enum value Timer and saved with its declared
            // spelling.
            Assert.Equal("Timer", Value(saved, "Eikthyr", "(Summon) TriggerMode"));
            Assert.Equal("Weak", Value(saved, "Bonemass", "(Mini Resist) Blunt"));
            // "Sturdy" is not accepted and turns into Inherit, while "Weak" is kept.
            Assert.Equal("Inherit", Value(saved, "Bonemass", "(Mini Resist) Slash"));

            // The game then holds the values read back: Eikthyr spawns with a hundredfold health and summons by timer.
            float baseHealth = ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Character>().m_health;
            Assert.Contains($"Spawned Eikthyr ({baseHealth * 100f:0}/{baseHealth * 100f:0} HP)", log);
            Assert.Contains("[EikthyrSummon] 타이머 트리거", log);
            // With the mode set to timer, the health-step trigger never fires.
            Assert.DoesNotContain("체력 단계 트리거", log);
        }

        [Fact]
        public void C3_OldDefaultsMigratedOnceAndPlayerValuesKept()
        {
            // A file holding the old Queen values, some of which a migration replaces and some of
            // which it must leave alone.
            string log = NextStart("[The Queen]\n(HP Summon) HPStep = 25\n(Timer Summon) Enabled = true\n(Shadow Tick) ForcedRoarVanillaSummon = false\n"
                + "(Thorn Frenzy) WarnTime = 0.5\n(Undermine) Radius = 5\n(Undermine) HPThreshold = 60\n(Undermine) BurstVFX = fx_rock_hit\n"
                + "(Acid Pool) StatusEffectName = 산성 웅덩이\n(Legion) BroodMorphWarnTime = 3\n");
            string saved = File.ReadAllText(CfgPath);
            // 25 is replaced by 10, and the timer summon is switched off.
            Assert.Equal("10", Value(saved, "The Queen", "(HP Summon) HPStep"));
            Assert.Equal("false", Value(saved, "The Queen", "(Timer Summon) Enabled"));
            Assert.Equal("true", Value(saved, "The Queen", "(Shadow Tick) ForcedRoarVanillaSummon"));
            Assert.Equal("0.3", Value(saved, "The Queen", "(Thorn Frenzy) WarnTime"));
            // Each one-time swap logs the old value it replaced.
            Assert.Contains("[그림자진드기:강제포효] ForcedRoarVanillaSummon 저장값(false)", log);
            Assert.Contains("[퀸가시난무] WarnTime 저장값(0.5)", log);
            // Radius 5 becomes 15, while HPThreshold 60 is left as it is.
            Assert.Equal("15", Value(saved, "The Queen", "(Undermine) Radius"));
            Assert.Equal("60", Value(saved, "The Queen", "(Undermine) HPThreshold"));
            Assert.Equal("vfx_gdking_stomp", Value(saved, "The Queen", "(Undermine) BurstVFX"));
            Assert.Equal("", Value(saved, "The Queen", "(Acid Pool) StatusEffectName"));
            Assert.Equal("5", Value(saved, "The Queen", "(Legion) BroodMorphWarnTime"));
            // Three migration markers are saved as true. These markers are what stop the one-time
            // swaps from running again.
            Assert.Equal(3, Regex.Matches(saved, @"^\(Migration\) (QueenConfig\.v123|ShadowTick\.ForcedRoar|ThornFrenzy\.WarnTime).* = true$", RegexOptions.Multiline).Count);

            // The player picks the old values again: the one-time migrations leave them, the every-load swaps do not.
            log = NextStart(Edit(saved, "The Queen", ("(HP Summon) HPStep", "25"), ("(Timer Summon) Enabled", "true"),
                ("(Shadow Tick) ForcedRoarVanillaSummon", "false"), ("(Thorn Frenzy) WarnTime", "0.5"), ("(Undermine) Radius", "5")));
            saved = File.ReadAllText(CfgPath);
            Assert.Equal("25", Value(saved, "The Queen", "(HP Summon) HPStep"));
            Assert.Equal("true", Value(saved, "The Queen", "(Timer Summon) Enabled"));
            Assert.Equal("false", Value(saved, "The Queen", "(Shadow Tick) ForcedRoarVanillaSummon"));
            Assert.Equal("0.5", Value(saved, "The Queen", "(Thorn Frenzy) WarnTime"));
            // No one-time swap is logged, because the markers are already set.
            Assert.DoesNotContain("1회성 교체함", log);
            // Radius is swapped from 5 to 15 again, so this swap runs on every load.
            Assert.Equal("15", Value(saved, "The Queen", "(Undermine) Radius"));
        }

        [Fact]
        public void C4_ObsoleteQueenKeysRemovedOnStart()
        {
            // The same key, Poison Field Enabled, appears under Moder and under The Queen. Only
            // the Queen copy, Lurker Spikes and the LS1 divider are obsolete. "(My Own) Thing" is
            // not on the obsolete list and must survive.
            string log = NextStart("[Moder]\n(Poison Field) Enabled = true\n[The Queen]\n(Poison Field) Enabled = true\n(Lurker Spikes) Damage = 40\n"
                + "(Divider) LS1 = false\n(My Own) Thing = 7\n");
            // The cleanup logs how many keys it removed and names each one with its section.
            Assert.Contains("[설정 정리] 고아 설정 3개 제거 — [The Queen] (Poison Field) Enabled, [The Queen] (Lurker Spikes) Damage, [The Queen] (Divider) LS1.", log);
            string queen = Edit(File.ReadAllText(CfgPath), "The Queen");
            Assert.DoesNotMatch(@"\((Poison Field|Lurker Spikes)\)|LS1", queen);
            Assert.Contains("\n(My Own) Thing = 7\n", queen);
            // The Moder key with the same name is untouched, so removal goes by section and key
            // together.
            Assert.Contains("\n(Poison Field) Enabled = true\n", Edit(File.ReadAllText(CfgPath), "Moder"));

            // A clean file is left as it is on the start after.
            Assert.DoesNotContain("[설정 정리]", NextStart(File.ReadAllText(CfgPath)));
        }

        [Fact]
        public void C5_DescriptionsAndNamesInEnglishAndKorean()
        {
            // The English table loaded at host start holds 432 keys, and no missing translation
            // was logged.
            Assert.Contains("[BossAdd] Localization loaded: en (432 keys)", Host.StartupLog);
            Assert.DoesNotContain(Host.StartupLog, l => l.Contains("번역 누락"));
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.ConfigFile)
            {
                // A description with no space is taken to be an untranslated raw key.
                Assert.True(kv.Value.Description.Description.Contains(' '), "raw key as description: " + kv.Key);
                ConfigurationManagerAttributes attrs = Attrs(kv.Value);
                // For entries that are shown, the English display name is the config key itself.
                if (attrs.Browsable != false && !attrs.HideSettingName) Assert.Equal(kv.Key.Key, attrs.DispName);
            }

            // Started in Korean, the plugin writes every description in Korean.
            string log = NextStart(LiveFile, "--language", "Korean");
            Assert.Contains("[BossAdd] Localization loaded: ko (432 keys)", log);
            Assert.DoesNotContain("번역 누락", log);
            string korean = File.ReadAllText(CfgPath);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.ConfigFile)
            {
                string section = Edit(korean, kv.Key.Section);
                // Finds the key's line, then the last description line above it, and takes that
                // line's text after the four-character "\n## " prefix.
                int at = section.IndexOf("\n" + kv.Key.Key + " = ", StringComparison.Ordinal);
                int desc = section.LastIndexOf("\n## ", at, StringComparison.Ordinal);
                string text = section.Substring(desc + 4, section.IndexOf('\n', desc + 1) - desc - 4);
                // The Korean file must differ from the English description and contain at least
                // one Hangul syllable.
                Assert.True(text != kv.Value.Description.Description && Regex.IsMatch(text, "[가-힣]"), "no Korean description: " + kv.Key);
            }
        }

        [Fact]
        public void C6_LanguageSwitchRecomputesNamesAndMessages()
        {
            Set(DevLogConfig.Enabled, true);
            // The notice about the missing ConfigurationManager is logged once per process. Its
            // flag is read first, so the expected count at the end depends on whether an earlier
            // test already logged it.
            bool noticeBefore = (bool)AccessTools.Field(typeof(ConfigDisplayLocalization), "s_configManagerMissingLogged").GetValue(null);
            // The same attributes object is kept and checked after each switch, to show the
            // display name is recomputed in place.
            ConfigurationManagerAttributes health = Attrs(Plugin.ConfigFile[new ConfigDefinition("Eikthyr", "(Boss Stat) HealthMultiplier")]);
            try
            {
                Localization.instance.SetLanguage("Korean");
                Assert.True(LocalizationManager.IsKorean);
                // Both the bracketed tag and the name after it must contain Hangul.
                var hangul = new Regex(@"^\([^)]*[가-힣][^)]*\) .*[가-힣]");
                foreach (ConfigEntryBase entry in Plugin.ConfigFile.Select(kv => kv.Value))
                {
                    ConfigurationManagerAttributes attrs = Attrs(entry);
                    if (attrs.Browsable != false && !attrs.HideSettingName) Assert.Matches(hangul, attrs.DispName);
                    else Assert.Null(attrs.DispName);
                }
                Assert.Equal("(보스 스탯) 체력 배율", health.DispName);
                Assert.StartsWith("(유충 변태) ", Attrs(Plugin.ConfigFile[new ConfigDefinition("The Queen", "(Legion) BroodMorphTime")]).DispName);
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
                // English is restored even if an assertion fails, so later tests in the collection
                // see English.
                if (LocalizationManager.IsKorean) Localization.instance.SetLanguage("English");
            }
        }

        /// <summary>
        /// The plugin's next start on a file holding <paramref name="text"/>: the built example, started again in
        /// this test's folder, plays its Eikthyr fight. Returns what it printed, the plugin's log among it.
        /// </summary>
        private string NextStart(string text, params string[] options)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            File.WriteAllText(CfgPath, text);
            // Runs the example with the dotnet host named in DOTNET_HOST_PATH when that variable
            // is set, otherwise with "dotnet" from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = _folder,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            // "Eikthyr" chooses the fight the example plays, and the options follow it.
            start.ArgumentList.Add("Eikthyr");
            foreach (string option in options) start.ArgumentList.Add(option);
            using Process example = Process.Start(start);
            // All output is read before WaitForExit, so a full output pipe cannot stall the child
            // process.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            // A non-zero exit fails the test and shows the whole output as the message.
            Assert.True(example.ExitCode == 0, output);
            return output;
        }

        /// <summary>The value written for <paramref name="key"/> in a section of a cfg text.</summary>
        private static string Value(string text, string section, string key) =>
            Regex.Match(Edit(text, section), "^" + Regex.Escape(key + " = ") + "(.*)$", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null;

        /// <summary>Section <paramref name="section"/> of a cfg text with the given values replaced (or just the section).</summary>
        private static string Edit(string text, string section, params (string key, string value)[] values)
        {
            // The header must be followed by a newline. If the section is missing, start is -1 and
            // the Substring below throws.
            int start = text.IndexOf("[" + section + "]\n", StringComparison.Ordinal);
            // The section ends at the next line that begins with "[". The last section runs to the
            // end of the text.
            int end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            if (end < 0) end = text.Length;
            string part = text.Substring(start, end - start);
            // With no values given, only the section is returned. With values, the whole text is
            // returned.
            if (values.Length == 0) return part;
            foreach (var (key, value) in values)
            {
                // Replaces the whole line of each key. A key that is not in the section leaves the
                // text unchanged.
                part = Regex.Replace(part, "^" + Regex.Escape(key + " = ") + ".*$", key + " = " + value, RegexOptions.Multiline);
            }
            return text.Substring(0, start) + part + text.Substring(end);
        }

        /// <summary>
        /// Single throws if an entry has no ConfigurationManagerAttributes tag or has more than
        /// one.
        /// </summary>
        private static ConfigurationManagerAttributes Attrs(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single();

        public override void Dispose()
        {
            // Removes the folder and everything the example process wrote into it.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            base.Dispose();
        }
    }
}
