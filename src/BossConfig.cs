/*
 * Binds per-boss summon settings into a BepInEx config file, keeps them in a static registry keyed
 * by boss prefab name, and checks the prefab names stored in string settings against the scene's
 * prefab list in a one-shot audit. BossSummonConfig.Bind has to run before anything reads All.
 * Each BossConfig constructor binds its entries into one section, giving them falling Order values
 * so the configuration manager lists them top to bottom, with dividers around the normal and
 * special blocks. The audit is started by a Harmony postfix on ZNetScene.Awake and guarded by a
 * static flag that an OnDestroy postfix clears. It logs a warning for each missing name and one
 * summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace bossadd
{
    /// <summary>
    /// Holds the ConfigEntry handles for one boss rather than copies of their values, so reads
    /// through these properties return the current setting.
    /// </summary>
    public class BossConfig
    {
        /// <summary>
        /// PrefabName is the key under which BossSummonConfig.Register files this object;
        /// sectionName, not either name here, picks the config section.
        /// </summary>
        public readonly string PrefabName;
        public readonly string DisplayName;

        public ConfigEntry<bool> Enabled { get; private set; }
        public ConfigEntry<SummonTriggerMode> TriggerMode { get; private set; }
        public ConfigEntry<int> HealthStepCount { get; private set; }
        public ConfigEntry<float> TimerInterval { get; private set; }
        public ConfigEntry<string> SummonPrefab { get; private set; }
        public ConfigEntry<int> SummonCount { get; private set; }
        public ConfigEntry<int> SummonLevel { get; private set; }
        public ConfigEntry<int> MaxTotalSummons { get; private set; }
        public ConfigEntry<bool> UseCLLC { get; private set; }
        public ConfigEntry<bool> SpecialSummonEnabled { get; private set; }
        public ConfigEntry<float> SpecialSummonHealthThreshold { get; private set; }
        public ConfigEntry<string> SpecialSummonPrefab { get; private set; }
        public ConfigEntry<int> SpecialSummonCount { get; private set; }
        public ConfigEntry<int> SpecialSummonLevel { get; private set; }
        public ConfigEntry<float> SpecialSummonVfxScale { get; private set; }
        public ConfigEntry<float> SpawnRadius { get; private set; }
        public ConfigEntry<float> SpawnDelay { get; private set; }

        /// <summary>
        /// Order values fall from orderBase in steps of 10. For orderBase 2000, Enabled is 2000,
        /// SpawnDelay 1900, special Enabled 1800 and SpawnVFXScale 1755, and each divider gets the
        /// Order values at the edges of its block so it sits between them.
        /// </summary>
        public BossConfig(string prefabName, string displayName, string sectionName,
                          ConfigFile cfg, string defaultPrefab,
                          int defaultCount = 2, int defaultLevel = 1,
                          string specialPrefab = "", int specialCount = 1, int specialLevel = 3,
                          int orderBase = 2000,
                          SummonTriggerMode defaultTriggerMode = SummonTriggerMode.Health,
                          int defaultHealthStepCount = 5,
                          float defaultTimerInterval = 30f,
                          bool defaultEnabled = true,
                          bool defaultSpecialEnabled = true)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            string sec = sectionName;

            // ── 섹션 상단 구분선 ──
            ConfigSectionDivider.Insert(cfg, sec, "(Divider) Summon-Top",
                orderBase + 10, orderBase);

            // ── 일반 소환 설정 ──
            Enabled = cfg.Bind(sec, "(Summon) Enabled", defaultEnabled,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = orderBase }));

            // The default comes from the caller; in BossSummonConfig.Bind the default is Health
            // except for Dragon, which uses Both.
            TriggerMode = cfg.Bind(sec, "(Summon) TriggerMode", defaultTriggerMode,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.TriggerMode"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 10 }));

            // The range limits entries to 1 to 100; the default of 5 that the constructor supplies
            // lies inside it.
            HealthStepCount = cfg.Bind(sec, "(Summon) HealthStepCount", defaultHealthStepCount,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.HealthStepCount"),
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { Order = orderBase - 20 }));

            TimerInterval = cfg.Bind(sec, "(Summon) TimerInterval", defaultTimerInterval,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.TimerInterval"),
                    new AcceptableValueRange<float>(1f, 3600f),
                    new ConfigurationManagerAttributes { Order = orderBase - 30 }));

            SummonPrefab = cfg.Bind(sec, "(Summon) Prefab", defaultPrefab,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Prefab"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 40 }));

            SummonCount = cfg.Bind(sec, "(Summon) Count", defaultCount,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Count"), new AcceptableValueRange<int>(1, 50),
                    new ConfigurationManagerAttributes { Order = orderBase - 50 }));

            SummonLevel = cfg.Bind(sec, "(Summon) Level", defaultLevel,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.Level"), new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = orderBase - 60 }));

            // Unlike the other summon settings, the default of 20 is fixed here and cannot be
            // changed by constructor arguments.
            MaxTotalSummons = cfg.Bind(sec, "(Summon) MaxTotal", 20,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.MaxTotal"), new AcceptableValueRange<int>(1, 200),
                    new ConfigurationManagerAttributes { Order = orderBase - 70 }));

            UseCLLC = cfg.Bind(sec, "(Summon) UseCLLC", false,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.UseCLLC"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 80 }));

            SpawnRadius = cfg.Bind(sec, "(Summon) SpawnRadius", 8f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpawnRadius"), new AcceptableValueRange<float>(2f, 30f),
                    new ConfigurationManagerAttributes { Order = orderBase - 90 }));

            // The default -1 equals the lower bound of the -1 to 10 range, so the default passes
            // the range check.
            SpawnDelay = cfg.Bind(sec, "(Summon) SpawnDelay", -1f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpawnDelay"), new AcceptableValueRange<float>(-1f, 10f),
                    new ConfigurationManagerAttributes { Order = orderBase - 100 }));

            // ── 섹션 중간 구분선 (일반(위) / 특수(아래)) ──
            ConfigSectionDivider.Insert(cfg, sec, "(Divider) Summon-Special",
                orderBase - 100, orderBase - 200);

            // ── 특수 소환 설정 ──
            SpecialSummonEnabled = cfg.Bind(sec, "(Special Summon) Enabled", defaultSpecialEnabled,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialEnabled"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 200 }));

            // The default of 50 is fixed here; the range runs from 1 to 99, so neither 0 nor 100
            // can be stored.
            SpecialSummonHealthThreshold = cfg.Bind(sec, "(Special Summon) HPThreshold", 50f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialHPThreshold"), new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = orderBase - 210 }));

            // An empty or null specialPrefab falls back to defaultPrefab, so with specialPrefab ""
            // the special summon starts out with the same prefab as the normal summon.
            SpecialSummonPrefab = cfg.Bind(sec, "(Special Summon) Prefab",
                string.IsNullOrEmpty(specialPrefab) ? defaultPrefab : specialPrefab,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialPrefab"), null,
                    new ConfigurationManagerAttributes { Order = orderBase - 220 }));

            SpecialSummonCount = cfg.Bind(sec, "(Special Summon) Count", specialCount,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialCount"), new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { Order = orderBase - 230 }));

            SpecialSummonLevel = cfg.Bind(sec, "(Special Summon) Level", specialLevel,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialLevel"), new AcceptableValueRange<int>(1, 5),
                    new ConfigurationManagerAttributes { Order = orderBase - 240 }));

            // Order 245 below base breaks the step of 10 so that the bottom divider, which starts
            // at the same value, sits directly under this entry.
            SpecialSummonVfxScale = cfg.Bind(sec, "(Special Summon) SpawnVFXScale", 3f,
                new ConfigDescription(LocalizationManager.Desc("BossSummon.SpecialSpawnVFXScale"),
                    new AcceptableValueRange<float>(1f, 10f),
                    new ConfigurationManagerAttributes { Order = orderBase - 245 }));

            // 섹션 하단 구분선 (스폰 VFX 크기 아래).
            ConfigSectionDivider.Insert(cfg, sec, "(Divider) Summon-Bottom",
                orderBase - 245, orderBase - 255);
        }
    }

    /// <summary>
    /// Registry of every BossConfig, filled by Bind and read by boss prefab name.
    /// </summary>
    public static class BossSummonConfig
    {
        /// <summary>
        /// Keyed by BossConfig.PrefabName; a second registration with the same name replaces the
        /// first.
        /// </summary>
        public static readonly Dictionary<string, BossConfig> All = new();

        /// <summary>
        /// Every boss gets its own config section, so two bosses may share an orderBase: Order only
        /// sorts entries within one section.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            //                        PrefabName   DisplayName         CfgSection    defaultPrefab     cnt lv  specialPrefab     sCnt sLv orderBase TriggerMode              healthStep timerInt defaultOn defaultSpecial
            Register(new BossConfig("gd_king",    "더 엘더",     "The Elder",      cfg, "Greydwarf_Elite", 2, 1, "Troll",          1, 3, 6000, SummonTriggerMode.Health, 5, 60f, true, true));
            Register(new BossConfig("Bonemass",   "본매스",      "Bonemass",       cfg, "Skeleton_Swamps", 3, 2, "Draugr_Elite",   3, 3, 3000, SummonTriggerMode.Health, 5, 30f, true, true));
            // Dragon uses a health step count of 10 and TriggerMode Both, so its timer interval of
            // 60 also comes into play by default.
            Register(new BossConfig("Dragon",     "모더",        "Moder",          cfg, "Hatchling",       4, 1, "Hatchling",      5, 3, 2000, SummonTriggerMode.Both,   10, 60f, true, true));
            Register(new BossConfig("GoblinKing", "야글루스",    "Yagluth",        cfg, "Goblin",          5, 2, "GoblinBrute",    2, 3, 5000, SummonTriggerMode.Health, 5, 30f, true, true));
            // SeekerQueen and Fader both use orderBase 9000 without conflict, because their
            // sections "The Queen" and "Fader" differ.
            Register(new BossConfig("SeekerQueen","더 퀸",       "The Queen",      cfg, "Seeker",          2, 1, "SeekerBrute",    1, 3, 9000, SummonTriggerMode.Health, 5, 30f, true, true));
            Register(new BossConfig("Fader",      "페이더",      "Fader",          cfg, "Charred_Melee",   2, 1, "Charred_Melee",  1, 3, 9000, SummonTriggerMode.Health, 5, 30f, true, true));
        }

        /// <summary>
        /// Assigning through the indexer instead of calling Add means a duplicate PrefabName
        /// overwrites the entry without throwing.
        /// </summary>
        private static void Register(BossConfig c) => All[c.PrefabName] = c;
    }

    internal static class BossVfxAudit
    {
        /// <summary>
        /// Set once an audit has run; only Reset clears it.
        /// </summary>
        private static bool s_done;

        // 검사 대상: 설정 이름(key)에 이 글자가 포함된 설정(string 타입)만 검사한다.
        //   - "Table" 이 포함된 설정은 쉼표로 나눈 각 항목("이름:가중치")의 이름을 검사한다.
        private static readonly string[] s_keywords = new[] { "VFX", "Prefab", "Table", "SFX" };

        /// <summary>
        /// Scans every entry in Plugin.ConfigFile and counts the prefab names that
        /// ZNetScene.instance.GetPrefab cannot resolve.
        /// </summary>
        public static void RunOnce()
        {
            if (s_done) return;
            if (ZNetScene.instance == null) return;  // ZNetScene 준비 전이면 실행하지 않고 종료
            // The flag is set only after the ZNetScene.instance check, so a call made while the
            // scene is missing returns without using up the single run.
            s_done = true;

            int checkedEntries = 0;          // 검사한 이름 개수
            int checkedConfigs = 0;          // 검사한 설정 항목 수
            int missingCount = 0;
            var checkedKeys = new List<string>();

            foreach (var kv in Plugin.ConfigFile)
            {
                ConfigDefinition def = kv.Key;
                ConfigEntryBase entry = kv.Value;

                // Both the type and the name must match: "(Summon) Prefab" is checked, while
                // "(Special Summon) SpawnVFXScale" contains "VFX" but is skipped because it is a
                // float.
                if (entry.SettingType != typeof(string)) continue;
                if (!ContainsAnyKeyword(def.Key)) continue;

                string strVal = entry.BoxedValue as string;
                // Empty values are neither checked nor counted in checkedConfigs.
                if (string.IsNullOrEmpty(strVal)) continue;

                checkedConfigs++;
                checkedKeys.Add(def.Section + "/" + def.Key);

                // Table 계열만 콤마 분리 검사(각 항목 형식: "이름:가중치").
                if (def.Key.IndexOf("Table", StringComparison.Ordinal) >= 0)
                {
                    // "Troll:2, Goblin" splits into "Troll:2" and " Goblin", which yield the names
                    // Troll and Goblin; checkedEntries goes up by 2.
                    var parts = strVal.Split(',');
                    for (int pi = 0; pi < parts.Length; pi++)
                    {
                        string token = parts[pi].Trim();
                        if (token.Length == 0) continue;
                        int colonIdx = token.IndexOf(':');
                        // Text after the first colon is dropped without parsing, so a token with
                        // no colon counts as a name in full.
                        string entryName = (colonIdx >= 0 ? token.Substring(0, colonIdx) : token).Trim();
                        if (entryName.Length == 0) continue;

                        checkedEntries++;
                        if (ZNetScene.instance.GetPrefab(entryName) == null)
                        {
                            missingCount++;
                            Plugin.Log.LogWarning($"[BossVFX:확인] {def.Section}/{def.Key} = '{strVal}' 안의 '{entryName}' 없음");
                        }
                    }
                }
                else
                {
                    // Non-table values are looked up as one name, without trimming or splitting on
                    // commas.
                    checkedEntries++;
                    if (ZNetScene.instance.GetPrefab(strVal) == null)
                    {
                        missingCount++;
                        Plugin.Log.LogWarning($"[BossVFX:확인] {def.Section}/{def.Key} = '{strVal}' 없음");
                    }
                }
            }

            // Printed even when nothing is missing; checkedKeys lists each checked setting as
            // section/key.
            Plugin.Log.LogInfo($"[BossVFX:확인] " +
                $"검사 대상 설정 {checkedConfigs}개({string.Join(", ", checkedKeys)}) — " +
                $"이름 {checkedEntries}개 중 {missingCount}개 없음.");
        }

        /// <summary>
        /// Ordinal, case-sensitive substring match: a key holding "vfx" in lower case does not
        /// match "VFX".
        /// </summary>
        private static bool ContainsAnyKeyword(string key)
        {
            for (int i = 0; i < s_keywords.Length; i++)
                if (key.IndexOf(s_keywords[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Lets the next ZNetScene.Awake run the audit again.
        /// </summary>
        public static void Reset() => s_done = false;
    }

    // ZNetScene.Awake 시점에 검사한다.
    // 월드 로드 한 번에 1회만 실행된다.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class BossVfxAudit_ZNetScene_Patch
    {
        /// <summary>
        /// Runs after ZNetScene.Awake returns; exceptions from the audit are logged here and do not
        /// reach the patched method.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { BossVfxAudit.RunOnce(); }
            catch (Exception e) { Plugin.Log.LogError($"[BossVFX:확인] 검사 실패 — {e}"); }
        }
    }

    // 월드 종료 시 1회 실행 상태를 초기화한다.
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class BossVfxAudit_ZNetScene_OnDestroy_Patch
    {
        /// <summary>
        /// Clears the flag when the scene object is destroyed, so the next scene runs the audit
        /// once more.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix()
        {
            try { BossVfxAudit.Reset(); }
            catch (Exception e) { Plugin.Log.LogError($"[BossAdd:시작준비 실패] {nameof(BossVfxAudit_ZNetScene_OnDestroy_Patch)} — {e}"); }
        }
    }
}
