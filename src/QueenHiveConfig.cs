/*
 * Binds the Queen's legion settings into the same "The Queen" section that QueenConfig uses:
 * nests, brood morphing, a hive monster cap, a shield and a development interval. Both classes
 * share one Order space, so these entries fill 8480–8100 below QueenConfig's 8700–8530. Display
 * order follows Order, not binding order, so the brood morph entries bound early still appear
 * last. Besides binding, Bind rewrites one outdated default in place, warns when the shield
 * threshold exceeds the monster cap, and inserts two divider rows. Bind must run before any
 * property is read, because each one stays null until it is assigned there.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace bossadd
{
    // =========================================================
    //  보스: 퀸 군단 시스템(QueenHive) 설정.
    // =========================================================

    public static class QueenHiveConfig
    {
        /// <summary>
        /// Each property is set only inside Bind. Reading it earlier returns null, and
        /// dereferencing that throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        /// <summary>
        /// MaxNestCount is the only count here whose range starts at 0. The others begin at 1.
        /// </summary>
        public static ConfigEntry<int> MaxNestCount { get; private set; }
        public static ConfigEntry<float> NestHealth { get; private set; }
        public static ConfigEntry<string> NestVisualPrefab { get; private set; }
        public static ConfigEntry<string> NestSpawnTable { get; private set; }
        public static ConfigEntry<float> NestSpawnInterval { get; private set; }
        public static ConfigEntry<int> NestSpawnCount { get; private set; }
        public static ConfigEntry<bool> BroodMorphEnabled { get; private set; }
        public static ConfigEntry<float> BroodMorphTime { get; private set; }
        public static ConfigEntry<float> BroodMorphWarnTime { get; private set; }
        public static ConfigEntry<string> BroodMorphResultTable { get; private set; }
        public static ConfigEntry<string> BroodMorphMarkColor { get; private set; }
        public static ConfigEntry<float> BroodMorphMarkIntensity { get; private set; }
        public static ConfigEntry<float> BroodMorphLightRange { get; private set; }
        public static ConfigEntry<string> BroodMorphVFX { get; private set; }
        public static ConfigEntry<int> MaxHiveMonsters { get; private set; }
        public static ConfigEntry<float> MinTeleportDistance { get; private set; }
        public static ConfigEntry<string> NestDestroyedMessage { get; private set; }
        public static ConfigEntry<string> NestDestroyedVFX { get; private set; }
        public static ConfigEntry<bool> NestDeathKillsMonsters { get; private set; }
        public static ConfigEntry<float> NestDeathMaxDelay { get; private set; }
        public static ConfigEntry<int> ShieldThreshold { get; private set; }
        public static ConfigEntry<float> ShieldDamageMultiplier { get; private set; }
        public static ConfigEntry<string> ShieldActivateMessage { get; private set; }
        public static ConfigEntry<string> ShieldDeactivateMessage { get; private set; }
        public static ConfigEntry<string> ShieldMaintainedMessage { get; private set; }
        public static ConfigEntry<LegionShieldVisualMode> ShieldVisualMode { get; private set; }
        public static ConfigEntry<string> ShieldColor { get; private set; }
        public static ConfigEntry<float> ShieldColorIntensity { get; private set; }
        public static ConfigEntry<string> ShieldVFX { get; private set; }
        public static ConfigEntry<float> ShieldVFXScale { get; private set; }
        public static ConfigEntry<bool> ShieldLightEnabled { get; private set; }
        public static ConfigEntry<string> ShieldLightColor { get; private set; }
        public static ConfigEntry<float> ShieldLightIntensity { get; private set; }
        public static ConfigEntry<float> ShieldLightRange { get; private set; }
        public static ConfigEntry<float> DevForceTunnelInterval { get; private set; }
        public static void Bind(ConfigFile cfg)
        {
            const string section = "The Queen";
            Enabled               = cfg.Bind(section, "(Legion) Enabled",               true,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.Enabled"), null, new ConfigurationManagerAttributes { Order = 8480 }));
            MaxNestCount          = cfg.Bind(section, "(Legion) MaxNestCount",          5,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.MaxNestCount"), new AcceptableValueRange<int>(0, 20), new ConfigurationManagerAttributes { Order = 8470 }));
            // NestHealth accepts 1–100000, and BepInEx clamps anything outside that range when it
            // loads the value.
            NestHealth            = cfg.Bind(section, "(Legion) NestHealth",            2000f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestHealth"), new AcceptableValueRange<float>(1f, 100000f), new ConfigurationManagerAttributes { Order = 8460 }));
            NestVisualPrefab      = cfg.Bind(section, "(Legion) NestVisualPrefab",      "Spawner_DraugrPile",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestVisualPrefab"), null, new ConfigurationManagerAttributes { Order = 8450 }));
            // Spawn tables are plain strings of name:weight pairs separated by commas. Here the
            // weights 70, 20 and 10 add up to 100. Bind does not parse or check the string, so a
            // malformed table is accepted as it stands.
            NestSpawnTable        = cfg.Bind(section, "(Legion) NestSpawnTable",        "Seeker:70,SeekerBrood:20,SeekerBrute:10",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestSpawnTable"), null, new ConfigurationManagerAttributes { Order = 8440 }));
            NestSpawnInterval     = cfg.Bind(section, "(Legion) NestSpawnInterval",     3f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestSpawnInterval"), new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 8430 }));
            NestSpawnCount        = cfg.Bind(section, "(Legion) NestSpawnCount",        1,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestSpawnCount"), new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 8420 }));
            // Brood morph entries are bound here, but their Orders 8170–8100 are the lowest in the
            // section, so they are listed after the shield block that is bound later.
            BroodMorphEnabled     = cfg.Bind(section, "(Legion) BroodMorphEnabled",     true,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphEnabled"), null, new ConfigurationManagerAttributes { Order = 8170 }));
            BroodMorphTime        = cfg.Bind(section, "(Legion) BroodMorphTime",        20f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphTime"), new AcceptableValueRange<float>(1f, 300f), new ConfigurationManagerAttributes { Order = 8160 }));
            // BroodMorphWarnTime is limited to 0–60 and BroodMorphTime to 1–300. Neither range is
            // checked against the other, so a warn time longer than the morph time is accepted.
            BroodMorphWarnTime    = cfg.Bind(section, "(Legion) BroodMorphWarnTime",    5f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphWarnTime"), new AcceptableValueRange<float>(0f, 60f), new ConfigurationManagerAttributes { Order = 8150 }));

            // 보스 설정 버전1.2.8: 기본값 변경(3→5초). 설정값이 이전 기본값(3)과 같으면 새 기본값(5)으로 교체.
            if (Mathf.Approximately(BroodMorphWarnTime.Value, 3f))
            {
                // This check runs on every call to Bind, right after this entry is bound. A stored
                // 3 becomes 5 and is logged, and any other value is left as it is.
                BroodMorphWarnTime.Value = 5f;
                // The F0 format prints the two floats without decimals, so the message shows 3s
                // and 5s.
                Plugin.Log.LogInfo($"[퀸유충변태] 설정값이 이전 기본값({3f:F0}s)과 정확히 같아 " +
                                   $"새 기본값({5f:F0}s)으로 교체함.");
            }
            // The default result table has two names with equal weights of 50 each, in the same
            // name:weight format as NestSpawnTable.
            BroodMorphResultTable = cfg.Bind(section, "(Legion) BroodMorphResultTable", "Seeker:50,SeekerBrute:50",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphResultTable"), null, new ConfigurationManagerAttributes { Order = 8140 }));
            // Colors are stored as hex strings. Nothing in Bind checks that the text is a valid
            // color.
            BroodMorphMarkColor   = cfg.Bind(section, "(Legion) BroodMorphMarkColor",   "#FF9A1F",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphMarkColor"), null, new ConfigurationManagerAttributes { Order = 8130 }));
            BroodMorphMarkIntensity = cfg.Bind(section, "(Legion) BroodMorphMarkIntensity", 2.0f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphMarkIntensity"), new AcceptableValueRange<float>(0.1f, 10f), new ConfigurationManagerAttributes { Order = 8120 }));
            BroodMorphLightRange  = cfg.Bind(section, "(Legion) BroodMorphLightRange",  3f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphLightRange"), new AcceptableValueRange<float>(0.5f, 20f), new ConfigurationManagerAttributes { Order = 8110 }));
            BroodMorphVFX         = cfg.Bind(section, "(Legion) BroodMorphVFX",         "fx_seeker_spawn",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.BroodMorphVFX"), null, new ConfigurationManagerAttributes { Order = 8100 }));
            // MaxHiveMonsters accepts 1–100 and sits at Order 8410. It is compared with
            // ShieldThreshold near the end of Bind, which is only possible once both are bound.
            MaxHiveMonsters       = cfg.Bind(section, "(Legion) MaxHiveMonsters",       10,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.MaxHiveMonsters"), new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { Order = 8410 }));
            // MinTeleportDistance accepts 0.1–50, so zero or negative values are clamped up to
            // 0.1.
            MinTeleportDistance   = cfg.Bind(section, "(Legion) MinTeleportDistance",   2f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.MinTeleportDistance"), new AcceptableValueRange<float>(0.1f, 50f), new ConfigurationManagerAttributes { Order = 8400 }));
            NestDestroyedMessage  = cfg.Bind(section, "(Legion) NestDestroyedMessage",  "",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestDestroyedMessage"), null, new ConfigurationManagerAttributes { Order = 8390 }));
            NestDestroyedVFX      = cfg.Bind(section, "(Legion) NestDestroyedVFX",      "vfx_draugrpile_destroyed",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestDestroyedVFX"), null, new ConfigurationManagerAttributes { Order = 8380 }));
            // NestDeathKillsMonsters defaults to true. It is a plain flag with no range, so only
            // true or false can be stored.
            NestDeathKillsMonsters = cfg.Bind(section, "(Legion) NestDeathKillsMonsters", true,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestDeathKillsMonsters"), null, new ConfigurationManagerAttributes { Order = 8370 }));
            // NestDeathMaxDelay allows 0, unlike most other timing entries in this class, whose
            // ranges start above zero.
            NestDeathMaxDelay     = cfg.Bind(section, "(Legion) NestDeathMaxDelay",     1f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.NestDeathMaxDelay"), new AcceptableValueRange<float>(0f, 10f), new ConfigurationManagerAttributes { Order = 8360 }));

            // 카테고리순 3블록: 유충둥지 8480~8410 → 퀸군단 8350~8210 → 유충변태 8170~8100.
            ShieldThreshold = cfg.Bind(section, "(Legion) ShieldThreshold", 5,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldThreshold"), new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { Order = 8350 }));
            // ShieldDamageMultiplier is held to 0–1, so with the default 0.1 any factor applied
            // from it can never exceed 1.
            ShieldDamageMultiplier = cfg.Bind(section, "(Legion) ShieldDamageMultiplier", 0.1f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldDamageMultiplier"), new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { Order = 8340 }));
            // The three shield message defaults come from constants in QueenMessageLocalization.
            // BepInEx uses a default only when the key is missing from the file, so changing a
            // constant leaves an already-saved message unchanged.
            ShieldActivateMessage   = cfg.Bind(section, "(Legion) ShieldActivateMessage",   QueenMessageLocalization.ShieldActivateKo,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldActivateMessage"), null, new ConfigurationManagerAttributes { Order = 8330 }));
            ShieldDeactivateMessage = cfg.Bind(section, "(Legion) ShieldDeactivateMessage", QueenMessageLocalization.ShieldDeactivateKo,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldDeactivateMessage"), null, new ConfigurationManagerAttributes { Order = 8320 }));
            ShieldMaintainedMessage = cfg.Bind(section, "(Legion) ShieldMaintainedMessage", QueenMessageLocalization.ShieldMaintainedKo,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldMaintainedMessage"), null, new ConfigurationManagerAttributes { Order = 8310 }));
            // Enum entries are written to the file by name. A missing key starts as
            // LegionShieldVisualMode.Color, and the entry has no AcceptableValueRange.
            ShieldVisualMode      = cfg.Bind(section, "(Legion) ShieldVisualMode",      LegionShieldVisualMode.Color,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldVisualMode"), null, new ConfigurationManagerAttributes { Order = 8300 }));
            ShieldColor           = cfg.Bind(section, "(Legion) ShieldColor",           "#7A1FFF",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldColor"), null, new ConfigurationManagerAttributes { Order = 8290 }));
            // ShieldColorIntensity accepts 0–5, while the separate BroodMorphMarkIntensity accepts
            // 0.1–10.
            ShieldColorIntensity  = cfg.Bind(section, "(Legion) ShieldColorIntensity",  1.5f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldColorIntensity"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 8280 }));
            ShieldVFX             = cfg.Bind(section, "(Legion) ShieldVFX",             "",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldVFX"), null, new ConfigurationManagerAttributes { Order = 8270 }));
            // ShieldVFXScale uses the same 0.1–5 range as the summon Scale entries in QueenConfig.
            ShieldVFXScale         = cfg.Bind(section, "(Legion) ShieldVFXScale",         1.0f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldVFXScale"), new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { Order = 8260 }));
            ShieldLightEnabled    = cfg.Bind(section, "(Legion) ShieldLightEnabled",    true,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldLightEnabled"), null, new ConfigurationManagerAttributes { Order = 8250 }));
            // ShieldLightColor has the same default string as ShieldColor, but it is an
            // independent entry, so changing one does not change the other.
            ShieldLightColor      = cfg.Bind(section, "(Legion) ShieldLightColor",      "#7A1FFF",
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldLightColor"), null, new ConfigurationManagerAttributes { Order = 8240 }));
            ShieldLightIntensity  = cfg.Bind(section, "(Legion) ShieldLightIntensity",  3f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldLightIntensity"), new AcceptableValueRange<float>(0.1f, 20f), new ConfigurationManagerAttributes { Order = 8230 }));
            // ShieldLightRange accepts 1–30, a wider upper bound than BroodMorphLightRange's
            // 0.5–20.
            ShieldLightRange      = cfg.Bind(section, "(Legion) ShieldLightRange",      8f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.ShieldLightRange"), new AcceptableValueRange<float>(1f, 30f), new ConfigurationManagerAttributes { Order = 8220 }));
            // DevForceTunnelInterval defaults to 0 within 0–300. Its Order 8210 is the lowest in
            // the shield block, and the brood morph divider below reuses that value.
            DevForceTunnelInterval = cfg.Bind(section, "(Legion) DevForceTunnelInterval", 0f,
                                             new ConfigDescription(LocalizationManager.Desc("Queen.Legion.DevForceTunnelInterval"), new AcceptableValueRange<float>(0f, 300f), new ConfigurationManagerAttributes { Order = 8210 }));

            // The check uses a strict greater-than, so the defaults 5 and 10 pass and equal values
            // such as 10 and 10 pass as well. With 12 and 10 a warning is logged, but neither
            // value is changed.
            if (ShieldThreshold.Value > MaxHiveMonsters.Value)
            {
                Plugin.Log.LogWarning($"[퀸군단] (Legion) ShieldThreshold({ShieldThreshold.Value})가 " +
                                      $"(Legion) MaxHiveMonsters({MaxHiveMonsters.Value})보다 커서, 둥지 소환이 " +
                                      $"최대치에 도달해도 군단의 방패가 켜지지 않습니다. 의도한 설정이 아니면 둘 중 하나를 조정하세요.");
            }
            // 블록 시작 섹션(유충둥지 8480, 유충변태 8170) 앞에 카테고리 구분선 추가.
            ConfigSectionDivider.Insert(cfg, section, "(Divider) Q-Legion",    8530, 8480);
            // Each divider call passes the Order of the last entry above the divider (8530 is
            // QueenConfig's BroodHPMessage, 8210 is DevForceTunnelInterval) and of the first entry
            // below it. Divider names differ from QueenConfig's because both classes write keys
            // into the same section.
            ConfigSectionDivider.Insert(cfg, section, "(Divider) Q-BroodMorph", 8210, 8170);
        }
    }
}
