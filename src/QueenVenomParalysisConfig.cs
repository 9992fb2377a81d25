/*
 * Binds the Queen's venom paralysis settings into the shared The Queen section as static
 * ConfigEntry properties. Each has a localized description and, for the numeric ones, an
 * acceptable range. Their Order values run from 7280 down to 7190, below the thorn frenzy group's
 * numbers, and a divider is inserted after all entries are bound.
 */
using BepInEx.Configuration;

namespace bossadd
{
    // === (더 퀸) 맹독 마비 설정 ===
    // [Order] 값과 Divider 배지로 설정 화면에 노출.
    public static class QueenVenomParalysisConfig
    {
        /// <summary>
        /// These properties stay null until Bind runs once with the ConfigFile.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> HPThreshold { get; private set; }
        public static ConfigEntry<string> HPThresholdMessage { get; private set; }
        public static ConfigEntry<float> Duration { get; private set; }
        public static ConfigEntry<string> Emote { get; private set; }
        public static ConfigEntry<string> IconFrom { get; private set; }
        public static ConfigEntry<string> DroolParticle { get; private set; }
        public static ConfigEntry<string> DroolColor { get; private set; }
        public static ConfigEntry<float> DroolGlowIntensity { get; private set; }
        public static ConfigEntry<float> DroolEmissionMultiplier { get; private set; }

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("The Queen", "(Venom Paralysis) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 7280 }));
            // Default 70 within 1 to 100, lower than the default of 100 for the thorn frenzy
            // threshold in the same section.
            HPThreshold = cfg.Bind("The Queen", "(Venom Paralysis) HPThreshold", 70f,
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 7270 }));
            HPThresholdMessage = cfg.Bind("The Queen", "(Venom Paralysis) HPThresholdMessage", "",
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 7260 }));
            // Duration accepts 0.5 to 30, with a default of 5.
            Duration = cfg.Bind("The Queen", "(Venom Paralysis) Duration", 5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.Duration"),
                    new AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { Order = 7250 }));
            // Emote, IconFrom, DroolParticle and DroolColor are free-text strings with no
            // acceptable-value list, so any text is accepted at bind time and its meaning is left
            // to whoever reads Value.
            Emote = cfg.Bind("The Queen", "(Venom Paralysis) Emote", "laugh",
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.Emote"), null,
                    new ConfigurationManagerAttributes { Order = 7240 }));
            IconFrom = cfg.Bind("The Queen", "(Venom Paralysis) IconFrom", "Tared",
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.IconFrom"), null,
                    new ConfigurationManagerAttributes { Order = 7230 }));
            DroolParticle = cfg.Bind("The Queen", "(Venom Paralysis) DroolParticle", "flow",
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.DroolParticle"), null,
                    new ConfigurationManagerAttributes { Order = 7220 }));
            DroolColor = cfg.Bind("The Queen", "(Venom Paralysis) DroolColor", "#66FF33",
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.DroolColor"), null,
                    new ConfigurationManagerAttributes { Order = 7210 }));
            // Glow intensity may be 0, while the emission multiplier below has a floor of 0.5;
            // both cap at 10 and default to 2.
            DroolGlowIntensity = cfg.Bind("The Queen", "(Venom Paralysis) DroolGlowIntensity", 2f,
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.DroolGlowIntensity"),
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes { Order = 7200 }));
            DroolEmissionMultiplier = cfg.Bind("The Queen", "(Venom Paralysis) DroolEmissionMultiplier", 2f,
                new ConfigDescription(LocalizationManager.Desc("Queen.VenomParalysis.DroolEmissionMultiplier"),
                    new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 7190 }));

            // Called last, so it runs only after every entry in this group has been bound.
            ConfigSectionDivider.Insert(cfg, "The Queen", "(Divider) Q-VenomParalysis", 7320, 7280);
        }
    }
}
