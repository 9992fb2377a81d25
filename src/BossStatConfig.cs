/*
 * Binds three stat multipliers (health, move speed and attack frequency) in each boss's own config
 * section. The resulting entries are kept in a dictionary keyed by the boss's prefab name. Each
 * BossStatEntry binds its entries in its constructor, so BossStatConfig.Bind must run once with
 * the ConfigFile before All is read; until then All is empty.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace bossadd
{
    // === 보스 능력치 설정 (체력/공격빈도/이동속도만 곱연산 지원) ===
    // 공격력/방어구 증가 수치는 지원하지 않음.
    // 보스마다 3개 항목(체력/이동속도/공격빈도)을 동일한 구조로 추가하기 위해
    // 재사용 가능한 엔트리 클래스로 분리.
    public class BossStatEntry
    {
        public readonly string PrefabName;  // ZNetScene 프리팹 이름 (런타임 참조용)
        public readonly string DisplayName; // 한글 표시 이름

        public ConfigEntry<float> HealthMultiplier { get; private set; }
        public ConfigEntry<float> MoveSpeedMultiplier { get; private set; }
        public ConfigEntry<float> AttackSpeedMultiplier { get; private set; }

        /// <summary>
        /// The section name is passed separately from the prefab name, so, for example, prefab
        /// gd_king binds under the section The Elder.
        /// </summary>
        public BossStatEntry(string prefabName, string displayName, string sectionName, ConfigFile cfg)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            string section = sectionName;

            // All three default to 1.0. Health accepts 0.1 to 100, speed and attack frequency
            // accept 0.1 to 10, and the descending Order values keep the three entries in this
            // sequence.
            HealthMultiplier = cfg.Bind(section, "(Boss Stat) HealthMultiplier", 1.0f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.Health"),
                    new AcceptableValueRange<float>(0.1f, 100f),
                    new ConfigurationManagerAttributes { Order = 10000 }));
            MoveSpeedMultiplier = cfg.Bind(section, "(Boss Stat) MoveSpeedMultiplier", 1.0f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.Speed"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 9990 }));
            AttackSpeedMultiplier = cfg.Bind(section, "(Boss Stat) AttackSpeedMultiplier", 1.0f,
                new ConfigDescription(LocalizationManager.Desc("BossStat.AttackFreq"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 9980 }));

            // === 공용 구분선(Divider) 삽입 ===
            ConfigSectionDivider.Insert(cfg, section, "(Divider) BossStat-Bottom", 9980, 9000);
        }
    }

    public static class BossStatConfig
    {
        public static readonly Dictionary<string, BossStatEntry> All = new Dictionary<string, BossStatEntry>();

        public static void Bind(ConfigFile cfg)
        {
            Register(new BossStatEntry("Eikthyr", "에이크쉬르", "Eikthyr", cfg));
            Register(new BossStatEntry("gd_king", "더 엘더", "The Elder", cfg));
            Register(new BossStatEntry("Bonemass", "본매스", "Bonemass", cfg));
            Register(new BossStatEntry("Dragon", "모더", "Moder", cfg));
            Register(new BossStatEntry("GoblinKing", "야글루스", "Yagluth", cfg));
            Register(new BossStatEntry("SeekerQueen", "더 퀸", "The Queen", cfg));
            Register(new BossStatEntry("Fader", "페이더", "Fader", cfg));
        }

        /// <summary>
        /// Indexer assignment means a repeated prefab name replaces the earlier entry instead of
        /// throwing.
        /// </summary>
        private static void Register(BossStatEntry e) => All[e.PrefabName] = e;
    }
}
