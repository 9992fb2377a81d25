/*
 * Creates the Queen's shadow tick settings as BepInEx config entries in the "The Queen" section.
 * Each entry gets a localized description and a ConfigurationManager Order. The Order values drop
 * by 10 from 8060 to 7870, so the entries appear in the same order as they are bound. Bind has to
 * run with the plugin's ConfigFile before any property is read, because until then every property
 * is null. Bind also registers a migration callback for one entry and adds a section divider at
 * the end.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// 퀸 그림자 진드기 설정.
    /// </summary>
    public static class QueenShadowTickConfig
    {
        /// <summary>
        /// Every property has a private setter, so only Bind in this class assigns it. Other code
        /// reads the ConfigEntry objects that Bind returns.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> BracketSize { get; private set; }
        /// <summary>
        /// QueenMessageLocalization lists this entry with empty ko/en strings, so its Resolve
        /// always returns the stored text unchanged. An empty value stays empty, and any other
        /// value matches neither of the two empty strings.
        /// </summary>
        public static ConfigEntry<string> SummonMessage { get; private set; }
        public static ConfigEntry<int> CountPerBrood { get; private set; }
        public static ConfigEntry<float> SpawnRadius { get; private set; }
        public static ConfigEntry<string> SummonVFX { get; private set; }
        public static ConfigEntry<float> SummonVFXScale { get; private set; }
        public static ConfigEntry<bool> ForcedRoarVanillaSummon { get; private set; }
        public static ConfigEntry<float> Scale { get; private set; }
        public static ConfigEntry<string> Color { get; private set; }
        public static ConfigEntry<float> Glossiness { get; private set; }
        public static ConfigEntry<float> GlowIntensity { get; private set; }
        public static ConfigEntry<float> SpeedMultiplier { get; private set; }
        public static ConfigEntry<float> AttachRange { get; private set; }
        public static ConfigEntry<float> LungeSpeedMultiplier { get; private set; }
        public static ConfigEntry<float> FixedDamage { get; private set; }
        public static ConfigEntry<float> DamageInterval { get; private set; }
        public static ConfigEntry<float> MaxAttachTime { get; private set; }
        public static ConfigEntry<int> HitsToDie { get; private set; }
        public static ConfigEntry<float> HealMultiplier { get; private set; }

        /// <summary>
        /// Each cfg.Bind call uses a section and key pair, so the keys here must stay unique within
        /// "The Queen" for every entry to stay separate.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {

            // Enabled has the highest Order in the group (8060), so it is listed first.
            Enabled = cfg.Bind(
                "The Queen", "(Shadow Tick) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 8060 }));

            // With the AcceptableValueRange, BepInEx keeps the value between 1 and 50. The default
            // 10 is inside that range.
            BracketSize = cfg.Bind(
                "The Queen", "(Shadow Tick) BracketSize",
                10f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.BracketSize"),
                    new AcceptableValueRange<float>(1f, 50f),
                    new ConfigurationManagerAttributes { Order = 8050 }));

            // The default is an empty string and there is no acceptable-value constraint, so any
            // text, including none, is accepted here.
            SummonMessage = cfg.Bind(
                "The Queen", "(Shadow Tick) SummonMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.SummonMessage"), null,
                    new ConfigurationManagerAttributes { Order = 8040 }));

            // Integer range 1 to 100, so at least one is always configured. The default is 20.
            CountPerBrood = cfg.Bind(
                "The Queen", "(Shadow Tick) CountPerBrood",
                20,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.CountPerBrood"),
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { Order = 8030 }));

            // The lower bound of 0 is allowed, so a radius of zero is a valid setting.
            SpawnRadius = cfg.Bind(
                "The Queen", "(Shadow Tick) SpawnRadius",
                3f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.SpawnRadius"),
                    new AcceptableValueRange<float>(0f, 20f),
                    new ConfigurationManagerAttributes { Order = 8020 }));

            // This is a free-text name with no validation at bind time. The default is
            // fx_egg_splash.
            SummonVFX = cfg.Bind(
                "The Queen", "(Shadow Tick) SummonVFX",
                "fx_egg_splash",
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.SummonVFX"), null,
                    new ConfigurationManagerAttributes { Order = 8010 }));

            // The range 0.1 to 10 keeps the scale above zero. The default 1 means no scaling.
            SummonVFXScale = cfg.Bind(
                "The Queen", "(Shadow Tick) SummonVFXScale",
                1f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.SummonVFXScale"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 8000 }));

            // This entry has to be bound before the RunOnce call below, because the callback reads
            // and writes ForcedRoarVanillaSummon.Value and the property would still be null
            // without the Bind.
            ForcedRoarVanillaSummon = cfg.Bind(
                "The Queen", "(Shadow Tick) ForcedRoarVanillaSummon",
                true,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.ForcedRoarVanillaSummon"), null,
                    new ConfigurationManagerAttributes { Order = 7990 }));
            // 저장값이 false이면 true로 1회성 변경한다.
            ConfigMigration.RunOnce(cfg, "The Queen", "ShadowTick.ForcedRoarVanillaSummon.v67.FalseToTrue", () =>
            {
                // Only a stored false is changed. A stored true is left as it is and nothing is
                // logged.
                if (ForcedRoarVanillaSummon.Value == false)
                {
                    ForcedRoarVanillaSummon.Value = true;
                    Plugin.Log.LogInfo("[그림자진드기:강제포효] ForcedRoarVanillaSummon 저장값(false)을 사용자 요청대로 true로 1회성 교체함.");
                }
            });

            // The default 0.15 is inside the 0.01 to 2 range, so the size stays above zero.
            Scale = cfg.Bind(
                "The Queen", "(Shadow Tick) Scale",
                0.15f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.Scale"),
                    new AcceptableValueRange<float>(0.01f, 2f),
                    new ConfigurationManagerAttributes { Order = 7980 }));

            // A hex string with no acceptable-value constraint, so its format is not checked at
            // bind time. The default is #0B0B0B.
            Color = cfg.Bind(
                "The Queen", "(Shadow Tick) Color",
                "#0B0B0B",
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.Color"), null,
                    new ConfigurationManagerAttributes { Order = 7970 }));

            // The range is 0 to 1 and the default is 0.9.
            Glossiness = cfg.Bind(
                "The Queen", "(Shadow Tick) Glossiness",
                0.9f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.Glossiness"),
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { Order = 7960 }));

            // The range is 0 to 5 and the default is 0.3.
            GlowIntensity = cfg.Bind(
                "The Queen", "(Shadow Tick) GlowIntensity",
                0.3f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.GlowIntensity"),
                    new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 7950 }));

            // The range 0.1 to 10 keeps this multiplier positive. The default is 2.
            SpeedMultiplier = cfg.Bind(
                "The Queen", "(Shadow Tick) SpeedMultiplier",
                2f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.SpeedMultiplier"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 7940 }));

            // The range is 0.5 to 20 and the default is 3.5.
            AttachRange = cfg.Bind(
                "The Queen", "(Shadow Tick) AttachRange",
                3.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.AttachRange"),
                    new AcceptableValueRange<float>(0.5f, 20f),
                    new ConfigurationManagerAttributes { Order = 7930 }));

            // The range 0.1 to 10 and the default 2.5 are separate from SpeedMultiplier, so the
            // two values can be tuned independently.
            LungeSpeedMultiplier = cfg.Bind(
                "The Queen", "(Shadow Tick) LungeSpeedMultiplier",
                2.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.LungeSpeedMultiplier"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 7920 }));

            // The lower bound of 0 is allowed. The range is 0 to 100 and the default is 5.
            FixedDamage = cfg.Bind(
                "The Queen", "(Shadow Tick) FixedDamage",
                5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.FixedDamage"),
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 7910 }));

            // The range 0.1 to 5 keeps this interval above zero. The default is 0.5.
            DamageInterval = cfg.Bind(
                "The Queen", "(Shadow Tick) DamageInterval",
                0.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.DamageInterval"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 7900 }));

            // The range is 1 to 60 and the default is 6.
            MaxAttachTime = cfg.Bind(
                "The Queen", "(Shadow Tick) MaxAttachTime",
                6f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.MaxAttachTime"),
                    new AcceptableValueRange<float>(1f, 60f),
                    new ConfigurationManagerAttributes { Order = 7890 }));

            // Integer range 1 to 50, so the value can never be zero. The default is 3.
            HitsToDie = cfg.Bind(
                "The Queen", "(Shadow Tick) HitsToDie",
                3,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.HitsToDie"),
                    new AcceptableValueRange<int>(1, 50),
                    new ConfigurationManagerAttributes { Order = 7880 }));

            // The range is 0 to 100, so 0 is a valid setting. The default is 10.
            HealMultiplier = cfg.Bind(
                "The Queen", "(Shadow Tick) HealMultiplier",
                10f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ShadowTick.HealMultiplier"),
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 7870 }));

            // This runs after every entry is bound. It passes 8100 and 8060; 8060 is the same
            // Order as Enabled, the first entry in the group.
            ConfigSectionDivider.Insert(cfg, "The Queen", "(Divider) Q-ShadowTick", 8100, 8060);
        }
    }
}
