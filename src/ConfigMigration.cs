/*
 * Runs a migration action at most once per config file: it binds a hidden boolean marker entry
 * named "(Migration) <key>" and sets it true after the action returns.
 */
namespace bossadd
{
    using System;
    using BepInEx.Configuration;

    internal static class ConfigMigration
    {
        public static void RunOnce(ConfigFile cfg, string section, string migrationKey, Action migrate)
        {
            ConfigEntry<bool> marker = cfg.Bind(
                section,
                "(Migration) " + migrationKey,
                false,
                new ConfigDescription(
                    LocalizationManager.Desc("General.ConfigMigrationMarker"),
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Browsable = false,
                    }));

            if (marker.Value)
            {
                return;
            }

            // If migrate throws, the marker stays false, so the migration runs again on the next
            // call.
            migrate();
            marker.Value = true;
        }
    }
}
