/*
 * Binds the Queen boss's two summon groups to BepInEx entries in the "The Queen" section. One
 * group is triggered by HP steps and the other by a timer, and each has an enable flag, count,
 * level, scale, prefab name and VFX name. Bind must run once with the plugin's ConfigFile before
 * any property is read, because every property stays null until then. After binding, it inserts
 * two divider rows and runs a one-off migration that rewrites outdated defaults. The Order values
 * put the timer group (8700–8640) above the HP group (8600–8530), since the settings list shows
 * higher Order first.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace bossadd
{
    // =========================================================
    //  보스: 퀸 (더 퀸)
    //  구성: HP 소환 + 타이머 소환
    // =========================================================

    public static class QueenConfig
    {
        /// <summary>
        /// Each property is assigned only in Bind, and the private setter stops other classes from
        /// replacing the entry object, while its Value stays writable at runtime.
        /// </summary>
        public static ConfigEntry<bool> BroodHPEnabled { get; private set; }
        public static ConfigEntry<float> BroodHPStep { get; private set; }
        public static ConfigEntry<int> BroodHPCount { get; private set; }
        public static ConfigEntry<int> BroodHPLevel { get; private set; }
        public static ConfigEntry<float> BroodHPScale { get; private set; }
        public static ConfigEntry<string> BroodHPPrefab { get; private set; }
        public static ConfigEntry<string> BroodHPVFX { get; private set; }
        public static ConfigEntry<string> BroodHPMessage { get; private set; }
        public static ConfigEntry<bool> BroodTimerEnabled { get; private set; }
        public static ConfigEntry<float> BroodTimerInterval { get; private set; }
        public static ConfigEntry<int> BroodTimerCount { get; private set; }
        public static ConfigEntry<int> BroodTimerLevel { get; private set; }
        public static ConfigEntry<float> BroodTimerScale { get; private set; }
        public static ConfigEntry<string> BroodTimerPrefab { get; private set; }
        public static ConfigEntry<string> BroodTimerVFX { get; private set; }
        public static void Bind(ConfigFile cfg)
        {
            // HP단계마다 소환 + 별개로 타이머 소환.
            const string section = "The Queen";
            BroodHPEnabled       = cfg.Bind(section, "(HP Summon) Enabled",           true,      new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.Enabled"), null, new ConfigurationManagerAttributes { Order = 8600 }));
            // AcceptableValueRange makes BepInEx clamp stored values, so an HPStep of 0 or 150
            // written in the file is read back as 1 or 99.
            BroodHPStep          = cfg.Bind(section, "(HP Summon) HPStep",            10f,       new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.HPStep"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 8590 }));
            BroodHPCount         = cfg.Bind(section, "(HP Summon) Count",             3,         new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.Count"), new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Order = 8580 }));
            // Both summon Level entries accept only 1–5, and both Count entries accept only 1–20.
            BroodHPLevel         = cfg.Bind(section, "(HP Summon) Level",             1,         new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.Level"), new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { Order = 8570 }));
            BroodHPScale         = cfg.Bind(section, "(HP Summon) Scale",             1.0f,      new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.Scale"), new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { Order = 8560 }));
            BroodHPPrefab        = cfg.Bind(section, "(HP Summon) Prefab",            "Seeker",  new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.Prefab"), null, new ConfigurationManagerAttributes { Order = 8550 }));
            BroodHPVFX           = cfg.Bind(section, "(HP Summon) VFX",               "",        new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.VFX"), null, new ConfigurationManagerAttributes { Order = 8540 }));
            BroodHPMessage       = cfg.Bind(section, "(HP Summon) PhaseMessage",      "",        new ConfigDescription(LocalizationManager.Desc("Queen.HPSummon.PhaseMessage"), null, new ConfigurationManagerAttributes { Order = 8530 }));
            // The timer group is bound after the HP group but has higher Orders (8700 and down),
            // so it is listed first. Its default false matches what the migration below forces.
            BroodTimerEnabled    = cfg.Bind(section, "(Timer Summon) Enabled",        false,     new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Enabled"), null, new ConfigurationManagerAttributes { Order = 8700 }));
            BroodTimerInterval   = cfg.Bind(section, "(Timer Summon) Interval",       30f,       new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Interval"), new AcceptableValueRange<float>(5f, 600f), new ConfigurationManagerAttributes { Order = 8690 }));
            BroodTimerCount      = cfg.Bind(section, "(Timer Summon) Count",          2,         new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Count"), new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Order = 8680 }));
            BroodTimerLevel      = cfg.Bind(section, "(Timer Summon) Level",          1,         new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Level"), new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { Order = 8670 }));
            BroodTimerScale      = cfg.Bind(section, "(Timer Summon) Scale",          1.0f,      new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Scale"), new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { Order = 8660 }));
            BroodTimerPrefab     = cfg.Bind(section, "(Timer Summon) Prefab",         "Seeker",  new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.Prefab"), null, new ConfigurationManagerAttributes { Order = 8650 }));
            BroodTimerVFX        = cfg.Bind(section, "(Timer Summon) VFX",            "",        new ConfigDescription(LocalizationManager.Desc("Queen.TimerSummon.VFX"), null, new ConfigurationManagerAttributes { Order = 8640 }));

            // In the second call, 8640 is the Order of BroodTimerVFX and 8600 that of
            // BroodHPEnabled, so the HP divider falls between the two groups.
            ConfigSectionDivider.Insert(cfg, section, "(Divider) Q-TimerSummon", 8745, 8700);
            ConfigSectionDivider.Insert(cfg, section, "(Divider) Q-HPSummon",    8640, 8600);

            // 보스 설정 버전1.2.3: 기본값 정비.
            //  (1) HPStep 기본 25 → 10.
            //  (2) 타이머 소환 기본 ON → OFF.
            ConfigMigration.RunOnce(cfg, section, "QueenConfig.v123.HPStepAndTimerEnabled.v70", () =>
            {
                // Mathf.Approximately tolerates float rounding from the file. Only the old default
                // 25 is replaced, so a user value such as 30 is kept, and the new 10 lies inside
                // the 1–99 range.
                if (Mathf.Approximately(BroodHPStep.Value, 25f)) BroodHPStep.Value = 10f;
                // The timer flag is cleared whatever its saved value. The lambda reads the entries
                // bound above, so RunOnce has to come after those Bind calls.
                if (BroodTimerEnabled.Value) BroodTimerEnabled.Value = false;
            });
        }
    }
}
