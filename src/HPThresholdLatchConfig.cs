/*
 * Binds the General toggle, on by default, that HPThresholdLatchState reads. Its description is
 * looked up through LocalizationManager, so LocalizationManager.Init must run first.
 */
using BepInEx.Configuration;

namespace bossadd
{
    public static class HPThresholdLatchConfig
    {
        public static ConfigEntry<bool> Enabled { get; private set; }

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "(HP Threshold) Latch", true,
                new ConfigDescription(LocalizationManager.Desc("General.HPThresholdLatch"), null,
                    new ConfigurationManagerAttributes { Order = 9999 }));
        }
    }
}
