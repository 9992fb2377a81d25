/*
 * Holds per-entry display options stored in ConfigDescription tags. Order and Browsable are
 * nullable, so null means unset; ApplyDisplayNames treats a null Browsable as visible.
 */
namespace bossadd
{
    using System;

    public class ConfigurationManagerAttributes
    {
        public int? Order;
        public string DispName;
        public string Category;
        public bool HideSettingName;
        public bool HideDefaultButton;
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
    }
}
