/*
 * Creates the Queen's slap tempo settings as BepInEx config entries in "The Queen" section. The
 * entries are an on/off switch, an HP threshold, a list of speed steps, and a strike speed and
 * window. Each entry gets a localized description and an Order between 6900 and 6850. Bind has to
 * run before any property is read, and it finishes by adding a section divider.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd;

public static class QueenSlapTempoConfig
{
    public static ConfigEntry<bool> Enabled { get; private set; }
    public static ConfigEntry<float> HPThreshold { get; private set; }
    /// <summary>
    /// SpeedSteps is a single comma-separated string with no acceptable-value constraint, so
    /// BepInEx does not check it. The default is "0.5, 1, 1.5, 2", which is four values.
    /// </summary>
    public static ConfigEntry<string> SpeedSteps { get; private set; }
    public static ConfigEntry<float> StrikeSpeed { get; private set; }
    public static ConfigEntry<float> StrikeWindow { get; private set; }
    public static void Bind(ConfigFile cfg)
    {
        Enabled = cfg.Bind(
            "The Queen", "(Slap Tempo) Enabled",
            true,
            new ConfigDescription(LocalizationManager.Desc("Queen.SlapTempo.Enabled"), null, new ConfigurationManagerAttributes { Order = 6900 }));

        // The range is 1 to 100 and the default is the maximum, 100.
        HPThreshold = cfg.Bind(
            "The Queen", "(Slap Tempo) HPThreshold",
            100f,
            new ConfigDescription(LocalizationManager.Desc("Queen.SlapTempo.HPThreshold"),
            new AcceptableValueRange<float>(1f, 100f),
        new ConfigurationManagerAttributes { Order = 6890 }));

        SpeedSteps = cfg.Bind(
            "The Queen", "(Slap Tempo) SpeedSteps",
            "0.5, 1, 1.5, 2",
            new ConfigDescription(LocalizationManager.Desc("Queen.SlapTempo.SpeedSteps"), null,
        new ConfigurationManagerAttributes { Order = 6880 }));

        StrikeSpeed = cfg.Bind(
            "The Queen", "(Slap Tempo) StrikeSpeed",
            1f,
            new ConfigDescription(LocalizationManager.Desc("Queen.SlapTempo.StrikeSpeed"),
            new AcceptableValueRange<float>(0.1f, 5f),
        new ConfigurationManagerAttributes { Order = 6860 }));

        // The lower bound of 0 is allowed. The range is 0 to 5 and the default is 0.25.
        StrikeWindow = cfg.Bind(
            "The Queen", "(Slap Tempo) StrikeWindow",
            0.25f,
            new ConfigDescription(LocalizationManager.Desc("Queen.SlapTempo.StrikeWindow"),
            new AcceptableValueRange<float>(0f, 5f),
        new ConfigurationManagerAttributes { Order = 6850 }));
        // This runs after every entry is bound. It passes 6940 and 6900; 6900 is the Order of
        // Enabled.
        ConfigSectionDivider.Insert(cfg, "The Queen", "(Divider) Q-SlapTempo",
        6940, 6900);
    }
}
