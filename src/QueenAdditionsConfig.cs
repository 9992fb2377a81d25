/*
 * Binds every setting for four added Queen attacks (undermine burst, acid pool, roar knockback,
 * acid scatter) into one BepInEx config section and exposes each one as a static ConfigEntry for
 * the rest of the plugin to read. Bind must run once with the plugin's ConfigFile before any
 * property is read, because each property is null until then. During binding, some entries whose
 * stored value still matches an earlier default are rewritten to the current default, and each
 * change is logged. Every entry gets a localized description and a display Order, and four divider
 * rows are then added to the same section.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// Holds no instance state. All values live in the ConfigEntry objects returned by the
    /// ConfigFile, so reading .Value always gives the current setting, including edits made after
    /// startup.
    /// </summary>
    public static class QueenAdditionsConfig
    {
        /// <summary>
        /// Every entry and every divider uses this one section name, so the keys below must stay
        /// unique within it. Renaming a key binds a fresh entry at its default instead of reading
        /// the value already stored under the old key.
        /// </summary>
        private const string Section = "The Queen";

        /// <summary>
        /// The setters are private, so only Bind assigns these properties. Callers read the live
        /// setting through .Value rather than caching the entry's value at startup.
        /// </summary>
        public static ConfigEntry<bool> UndermineEnabled { get; private set; }
        public static ConfigEntry<float> UndermineHPThreshold { get; private set; }
        public static ConfigEntry<string> UndermineHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> UndermineWarnTime { get; private set; }
        public static ConfigEntry<float> UndermineRadius { get; private set; }
        public static ConfigEntry<float> UndermineDamage { get; private set; }
        public static ConfigEntry<SimpleDamageType> UndermineDamageType { get; private set; }
        public static ConfigEntry<float> UnderminePushForce { get; private set; }
        public static ConfigEntry<string> UndermineBurstVFX { get; private set; }
        public static ConfigEntry<float> UndermineBurstVFXScale { get; private set; }
        public static ConfigEntry<float> UndermineCameraShakeStrength { get; private set; }
        public static ConfigEntry<string> UndermineBurstSFX { get; private set; }
        public static ConfigEntry<string> UndermineTelegraphColor { get; private set; }

        public static ConfigEntry<bool> AcidPoolEnabled { get; private set; }
        public static ConfigEntry<float> AcidPoolHPThreshold { get; private set; }
        public static ConfigEntry<string> AcidPoolHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> AcidPoolTickInterval { get; private set; }
        public static ConfigEntry<float> AcidPoolTickDamage { get; private set; }
        public static ConfigEntry<SimpleDamageType> AcidPoolDamageType { get; private set; }
        public static ConfigEntry<float> AcidPoolRadiusMultiplier { get; private set; }
        public static ConfigEntry<string> AcidPoolStatusEffectName { get; private set; }
        public static ConfigEntry<float> AcidPoolDurationOverride { get; private set; }
        public static ConfigEntry<float> AcidPoolMergeDistance { get; private set; }

        public static ConfigEntry<bool> RoarKnockbackEnabled { get; private set; }
        public static ConfigEntry<float> RoarKnockbackHPThreshold { get; private set; }
        public static ConfigEntry<string> RoarKnockbackHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> RoarKnockbackRadius { get; private set; }
        public static ConfigEntry<float> RoarKnockbackAngle { get; private set; }
        public static ConfigEntry<float> RoarKnockbackPushDistance { get; private set; }
        public static ConfigEntry<float> RoarKnockbackTriggerDelay { get; private set; }
        public static ConfigEntry<string> RoarKnockbackRingColor { get; private set; }

        public static ConfigEntry<bool> AcidScatterEnabled { get; private set; }
        public static ConfigEntry<float> AcidScatterHPThreshold { get; private set; }
        public static ConfigEntry<string> AcidScatterHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> AcidScatterInterval { get; private set; }
        public static ConfigEntry<int> AcidScatterCountMin { get; private set; }
        public static ConfigEntry<int> AcidScatterCountMax { get; private set; }
        public static ConfigEntry<float> AcidScatterRadiusMin { get; private set; }
        public static ConfigEntry<float> AcidScatterRadiusMax { get; private set; }
        public static ConfigEntry<float> AcidScatterSizeMultiplier { get; private set; }

        /// <summary>
        /// Builds the description from LocalizationManager.Desc(key), an optional accepted-value
        /// range (null leaves the value unrestricted) and a ConfigurationManagerAttributes carrying
        /// Order. The settings UI lists higher Order values above lower ones within a section,
        /// which is why the numbers count down inside each group.
        /// </summary>
        private static ConfigDescription Describe(string key, AcceptableValueBase range, int order)
        {
            return new ConfigDescription(LocalizationManager.Desc(key), range,
                new object[] { new ConfigurationManagerAttributes { Order = order } });
        }

        /// <summary>
        /// Shorthand for float ranges. BepInEx clamps both values loaded from the file and values
        /// assigned later into [min, max].
        /// </summary>
        private static AcceptableValueRange<float> Range(float min, float max)
        {
            return new AcceptableValueRange<float>(min, max);
        }

        // Replaces a value that still equals an earlier default with the current default.
        private static void MigrateFloatDefault(ConfigEntry<float> entry, float oldDefault, float newDefault, string tag, string label)
        {
            // Mathf.Approximately absorbs float rounding from the text file. For example, a stored
            // PushForce of 30 matches oldDefault 30 and becomes 100. Any other value is kept, but
            // a user who deliberately chose exactly the old value is migrated as well.
            if (!Mathf.Approximately(entry.Value, oldDefault))
                return;
            // Assigning Value passes through the entry's range clamp and raises its change event,
            // so newDefault ends up inside the entry's range even if it was given outside it.
            entry.Value = newDefault;
            Plugin.Log.LogInfo(string.Format("[{0}] {1} 설정값이 이전 기본값({2:F2})과 정확히 같아 새 기본값({3:F2})으로 교체함.",
                tag, label, oldDefault, newDefault));
        }

        /// <summary>
        /// Each migration check must run right after its own cfg.Bind, because it needs the entry
        /// to exist with its value already loaded from file. Binding order does not decide layout;
        /// the Order numbers do. That is why roar knockback (7670 to 7600) is listed above the acid
        /// pool (7150 to 7060) even though it is bound later.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Undermine
            UndermineEnabled = cfg.Bind(Section, "(Undermine) Enabled", true,
                Describe("Queen.Undermine.Enabled", null, 7830));
            // Every HPThreshold entry is clamped to 1–100 with a default of 100. The migration on
            // the next line lifts a stored 75 to 100.
            UndermineHPThreshold = cfg.Bind(Section, "(Undermine) HPThreshold", 100f,
                Describe("Queen.Undermine.HPThreshold", Range(1f, 100f), 7820));
            MigrateFloatDefault(UndermineHPThreshold, 75f, 100f, "퀸땅파헤치기", "HPThreshold");
            UndermineHPThresholdMessage = cfg.Bind(Section, "(Undermine) HPThresholdMessage", "",
                Describe("Queen.Undermine.HPThresholdMessage", null, 7810));
            UndermineWarnTime = cfg.Bind(Section, "(Undermine) WarnTime", 1f,
                Describe("Queen.Undermine.WarnTime", Range(0.2f, 10f), 7800));
            MigrateFloatDefault(UndermineWarnTime, 1.5f, 1f, "퀸땅파헤치기", "WarnTime");
            UndermineRadius = cfg.Bind(Section, "(Undermine) Radius", 10f,
                Describe("Queen.Undermine.Radius", Range(1f, 30f), 7790));
            MigrateFloatDefault(UndermineRadius, 5f, 15f, "퀸땅파헤치기", "Radius");
            UndermineDamage = cfg.Bind(Section, "(Undermine) Damage", 80f,
                Describe("Queen.Undermine.Damage", Range(0f, 500f), 7780));
            UndermineDamageType = cfg.Bind(Section, "(Undermine) DamageType", SimpleDamageType.Blunt,
                Describe("Queen.Undermine.DamageType", null, 7770));
            UnderminePushForce = cfg.Bind(Section, "(Undermine) PushForce", 100f,
                Describe("Queen.Undermine.PushForce", Range(0f, 200f), 7760));
            MigrateFloatDefault(UnderminePushForce, 30f, 100f, "퀸땅파헤치기", "PushForce");
            // Effect and sound names are plain strings that this class never validates. The check
            // below replaces only the exact earlier value "fx_rock_hit"; any other name, valid or
            // not, is kept as written.
            UndermineBurstVFX = cfg.Bind(Section, "(Undermine) BurstVFX", "vfx_gdking_stomp",
                Describe("Queen.Undermine.BurstVFX", null, 7750));
            if (UndermineBurstVFX.Value == "fx_rock_hit")
            {
                UndermineBurstVFX.Value = "vfx_gdking_stomp";
                Plugin.Log.LogInfo("[퀸땅파헤치기] 설정값이 이전 기본값('fx_rock_hit', 존재하지 않는 VFX)과 정확히 같아 새 기본값('vfx_gdking_stomp')으로 교체함.");
            }
            UndermineBurstVFXScale = cfg.Bind(Section, "(Undermine) BurstVFXScale", 0f,
                Describe("Queen.Undermine.BurstVFXScale", Range(0f, 10f), 7740));
            UndermineCameraShakeStrength = cfg.Bind(Section, "(Undermine) CameraShakeStrength", 4f,
                Describe("Queen.Undermine.CameraShakeStrength", Range(0f, 20f), 7730));
            UndermineBurstSFX = cfg.Bind(Section, "(Undermine) BurstSFX", "sfx_gdking_stomp",
                Describe("Queen.Undermine.BurstSFX", null, 7720));
            // The default comes from GroundTelegraph.DefaultTelegraphColor, so changing that
            // constant changes what new config files receive. Existing files keep their stored
            // string.
            UndermineTelegraphColor = cfg.Bind(Section, "(Undermine) TelegraphColor", GroundTelegraph.DefaultTelegraphColor,
                Describe("Queen.Undermine.TelegraphColor", null, 7710));

            // Acid pool
            AcidPoolEnabled = cfg.Bind(Section, "(Acid Pool) Enabled", true,
                Describe("Queen.AcidPool.Enabled", null, 7150));
            AcidPoolHPThreshold = cfg.Bind(Section, "(Acid Pool) HPThreshold", 100f,
                Describe("Queen.AcidPool.HPThreshold", Range(1f, 100f), 7140));
            AcidPoolHPThresholdMessage = cfg.Bind(Section, "(Acid Pool) HPThresholdMessage", "",
                Describe("Queen.AcidPool.HPThresholdMessage", null, 7130));
            AcidPoolTickInterval = cfg.Bind(Section, "(Acid Pool) TickInterval", 0.7f,
                Describe("Queen.AcidPool.TickInterval", Range(0.2f, 10f), 7120));
            // A stored TickInterval of exactly 1 is rewritten to 0.3, which lies inside the 0.2–10
            // range. Any other stored value, including the bound default 0.7, stays as it is.
            MigrateFloatDefault(AcidPoolTickInterval, 1f, 0.3f, "퀸산성웅덩이", "TickInterval");
            AcidPoolTickDamage = cfg.Bind(Section, "(Acid Pool) TickDamage", 10f,
                Describe("Queen.AcidPool.TickDamage", Range(0f, 200f), 7110));
            AcidPoolDamageType = cfg.Bind(Section, "(Acid Pool) DamageType", SimpleDamageType.Generic,
                Describe("Queen.AcidPool.DamageType", null, 7100));
            AcidPoolRadiusMultiplier = cfg.Bind(Section, "(Acid Pool) RadiusMultiplier", 1f,
                Describe("Queen.AcidPool.RadiusMultiplier", Range(0.1f, 10f), 7090));
            AcidPoolStatusEffectName = cfg.Bind(Section, "(Acid Pool) StatusEffectName", "",
                Describe("Queen.AcidPool.StatusEffectName", null, 7080));
            // This is an exact ordinal string comparison, so only this precise earlier text is
            // cleared to empty. A user's own name, or the same words with different spacing,
            // survives unchanged.
            if (AcidPoolStatusEffectName.Value == "산성 웅덩이")
            {
                AcidPoolStatusEffectName.Value = "";
                Plugin.Log.LogInfo("[퀸산성웅덩이] 설정값이 이전 기본값('산성 웅덩이')과 정확히 같아 새 기본값(빈칸=언어별 자동 표시)으로 교체함.");
            }
            AcidPoolDurationOverride = cfg.Bind(Section, "(Acid Pool) DurationOverride", 0f,
                Describe("Queen.AcidPool.DurationOverride", Range(0f, 60f), 7070));
            AcidPoolMergeDistance = cfg.Bind(Section, "(Acid Pool) MergeDistance", 2f,
                Describe("Queen.AcidPool.MergeDistance", Range(0f, 10f), 7060));

            // Roar knockback
            RoarKnockbackEnabled = cfg.Bind(Section, "(Roar Knockback) Enabled", true,
                Describe("Queen.RoarKnockback.Enabled", null, 7670));
            RoarKnockbackHPThreshold = cfg.Bind(Section, "(Roar Knockback) HPThreshold", 100f,
                Describe("Queen.RoarKnockback.HPThreshold", Range(1f, 100f), 7660));
            RoarKnockbackHPThresholdMessage = cfg.Bind(Section, "(Roar Knockback) HPThresholdMessage", "",
                Describe("Queen.RoarKnockback.HPThresholdMessage", null, 7650));
            RoarKnockbackRadius = cfg.Bind(Section, "(Roar Knockback) Radius", 20f,
                Describe("Queen.RoarKnockback.Radius", Range(1f, 50f), 7640));
            // The three roar migrations (radius 12 to 20, push distance 8 to 20, trigger delay 0.5
            // to 0.2) run independently. A file holding only some of the old values has only those
            // entries rewritten.
            MigrateFloatDefault(RoarKnockbackRadius, 12f, 20f, "퀸포효넉백", "Radius");
            RoarKnockbackAngle = cfg.Bind(Section, "(Roar Knockback) Angle", 360f,
                Describe("Queen.RoarKnockback.Angle", Range(10f, 360f), 7630));
            RoarKnockbackPushDistance = cfg.Bind(Section, "(Roar Knockback) PushDistance", 20f,
                Describe("Queen.RoarKnockback.PushDistance", Range(1f, 30f), 7620));
            MigrateFloatDefault(RoarKnockbackPushDistance, 8f, 20f, "퀸포효넉백", "PushDistance");
            RoarKnockbackTriggerDelay = cfg.Bind(Section, "(Roar Knockback) TriggerDelay", 0.2f,
                Describe("Queen.RoarKnockback.TriggerDelay", Range(0f, 5f), 7610));
            MigrateFloatDefault(RoarKnockbackTriggerDelay, 0.5f, 0.2f, "퀸포효넉백", "TriggerDelay");
            // Like the telegraph color, this is stored as a hex color string. Nothing in this
            // class parses or checks it.
            RoarKnockbackRingColor = cfg.Bind(Section, "(Roar Knockback) RingColor", "#FFFFFFCC",
                Describe("Queen.RoarKnockback.RingColor", null, 7600));

            // Acid scatter
            AcidScatterEnabled = cfg.Bind(Section, "(Acid Scatter) Enabled", true,
                Describe("Queen.AcidScatter.Enabled", null, 7020));
            AcidScatterHPThreshold = cfg.Bind(Section, "(Acid Scatter) HPThreshold", 100f,
                Describe("Queen.AcidScatter.HPThreshold", Range(1f, 100f), 7010));
            AcidScatterHPThresholdMessage = cfg.Bind(Section, "(Acid Scatter) HPThresholdMessage", "",
                Describe("Queen.AcidScatter.HPThresholdMessage", null, 7000));
            AcidScatterInterval = cfg.Bind(Section, "(Acid Scatter) Interval", 8f,
                Describe("Queen.AcidScatter.Interval", Range(1f, 120f), 6990));
            // CountMin and CountMax share the 1–30 range but are bound as two separate entries.
            // Likewise RadiusMin (0–50) and RadiusMax (0.1–60) each have their own range below.
            AcidScatterCountMin = cfg.Bind(Section, "(Acid Scatter) CountMin", 5,
                Describe("Queen.AcidScatter.CountMin", new AcceptableValueRange<int>(1, 30), 6980));
            AcidScatterCountMax = cfg.Bind(Section, "(Acid Scatter) CountMax", 10,
                Describe("Queen.AcidScatter.CountMax", new AcceptableValueRange<int>(1, 30), 6970));
            AcidScatterRadiusMin = cfg.Bind(Section, "(Acid Scatter) RadiusMin", 4f,
                Describe("Queen.AcidScatter.RadiusMin", Range(0f, 50f), 6960));
            AcidScatterRadiusMax = cfg.Bind(Section, "(Acid Scatter) RadiusMax", 25f,
                Describe("Queen.AcidScatter.RadiusMax", Range(0.1f, 60f), 6950));
            AcidScatterSizeMultiplier = cfg.Bind(Section, "(Acid Scatter) SizeMultiplier", 2f,
                Describe("Queen.AcidScatter.SizeMultiplier", Range(0.1f, 10f), 6940));

            // These divider calls run last, after every entry is bound. In each call, the second
            // number equals the Order of that group's Enabled entry (7830, 7670, 7150, 7020), and
            // the first number is at or above it (7870, 7710, 7190, 7060).
            ConfigSectionDivider.Insert(cfg, Section, "(Divider) Q-Undermine", 7870, 7830);
            ConfigSectionDivider.Insert(cfg, Section, "(Divider) Q-RoarKnockback", 7710, 7670);
            ConfigSectionDivider.Insert(cfg, Section, "(Divider) Q-AcidPool", 7190, 7150);
            ConfigSectionDivider.Insert(cfg, Section, "(Divider) Q-AcidScatter", 7060, 7020);
        }
    }
}
