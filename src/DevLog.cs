/*
 * Binds a General-section toggle that gates DevLog.Info, so messages reach the plugin log only
 * when it is enabled. Bind must run before Info, because Enabled is null until then.
 */
namespace bossadd
{
    using BepInEx.Configuration;

    public static class DevLogConfig
    {
        public static ConfigEntry<bool> Enabled { get; private set; }

        public static void Bind(ConfigFile cfg)
        {
            // The key "(General) DevLog" is translated by BuildDispName through the General and
            // DevLog table entries.
            Enabled = cfg.Bind(
                "General",
                "(General) DevLog",
                false,
                new ConfigDescription(
                    LocalizationManager.Desc("General.DevLog"),
                    null,
                    new ConfigurationManagerAttributes { Order = 9998 }));
        }
    }

    public static class DevLog
    {
        public static void Info(string message)
        {
            if (DevLogConfig.Enabled.Value)
            {
                Plugin.Log.LogInfo(message);
            }
        }
    }
}
