/*
 * Declares every setting for "The Elder" and binds all of them into that one config section in a
 * single Bind call, which must run before any property is read, since each is null until then.
 * Each entry gets a localized description, an optional accepted range and an Order value that sets
 * its place in the ConfigurationManager list, with larger values shown higher. Groups are bound
 * rock throw, rock splash, tree spawn, transform, then phase message, with
 * ConfigSectionDivider.Insert placed between groups.
 */
using BepInEx.Configuration;

namespace bossadd
{
    /// <summary>
    /// Property declaration order differs from the order used in Bind; only the Order attribute
    /// affects how settings are listed.
    /// </summary>
    public static class TheElderConfig
    {
        /// <summary>
        /// Setters are private, so only Bind assigns these handles; callers read the current
        /// setting through each entry's Value.
        /// </summary>
        public static ConfigEntry<bool> TreeSpawnEnabled { get; private set; }
        public static ConfigEntry<float> TreeSpawnHealthThreshold { get; private set; }
        public static ConfigEntry<string> TreeSpawnHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> TreeSpawnInterval { get; private set; }
        public static ConfigEntry<int> TreeCount { get; private set; }
        public static ConfigEntry<float> TreeSpawnRadius { get; private set; }
        public static ConfigEntry<string> TreePrefab { get; private set; }
        public static ConfigEntry<float> TreePlayerDetectRange { get; private set; }
        public static ConfigEntry<bool> RockThrowEnabled { get; private set; }
        public static ConfigEntry<float> RockThrowHealthThreshold { get; private set; }
        public static ConfigEntry<string> RockThrowHPThresholdMessage { get; private set; }
        public static ConfigEntry<int> RockThrowBurstCount { get; private set; }
        public static ConfigEntry<float> RockThrowBurstInterval { get; private set; }
        public static ConfigEntry<string> RockThrowProjectilePrefab { get; private set; }
        public static ConfigEntry<float> RockThrowSpeed { get; private set; }
        public static ConfigEntry<float> RockThrowArcHeight { get; private set; }
        public static ConfigEntry<float> RockThrowDamageBlunt { get; private set; }
        public static ConfigEntry<float> RockThrowPushForce { get; private set; }
        public static ConfigEntry<float> RockThrowStartDelay { get; private set; }
        public static ConfigEntry<float> RockThrowDetectRange { get; private set; }
        public static ConfigEntry<bool> RockThrowSplashEnabled { get; private set; }
        public static ConfigEntry<float> RockThrowSplashRadius { get; private set; }
        public static ConfigEntry<float> RockThrowSplashDamage { get; private set; }
        public static ConfigEntry<float> RockThrowSplashPushForce { get; private set; }
        public static ConfigEntry<string> RockThrowSplashVFX { get; private set; }
        public static ConfigEntry<bool> RockThrowStripeGlowEnabled { get; private set; }
        public static ConfigEntry<string> RockThrowStripeGlowColor { get; private set; }
        public static ConfigEntry<float> RockThrowStripeGlowIntensity { get; private set; }
        public static ConfigEntry<bool> TreeSpawnBarkColorEnabled { get; private set; }
        public static ConfigEntry<string> TreeSpawnBarkColor { get; private set; }
        public static ConfigEntry<bool> TransformEnabled { get; private set; }
        public static ConfigEntry<float> TransformScale { get; private set; }
        public static ConfigEntry<string> PhaseMessage { get; private set; }
        public static ConfigEntry<float> PhaseMessageHP { get; private set; }

        /// <summary>
        /// Each cfg.Bind looks its value up by section and key name, so renaming a key string means
        /// a value already saved under the old name is no longer read and the default is used
        /// instead. Descriptions come from LocalizationManager.Desc when Bind runs, so the text
        /// attached to each entry is fixed at that moment.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // 돌 투척 섹션 UI 표시 순서 — 활성화(9000), 발동 조건(임계체력)(8990) 순으로 위에서부터 배치.
            // Order는 ConfigurationManagerAttributes로 전달.
            RockThrowEnabled = cfg.Bind("The Elder", "(Rock Throw) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 9000 }));

            // BepInEx clamps values to an AcceptableValueRange when they are set, so this
            // threshold stays within 1 to 100 even if the file holds a number outside it.
            RockThrowHealthThreshold = cfg.Bind("The Elder", "(Rock Throw) HPThreshold", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 8990 }));

            // String settings have no accepted-value list here, so any text is stored as given.
            RockThrowHPThresholdMessage = cfg.Bind("The Elder", "(Rock Throw) HPThresholdMessage", "",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.HPThresholdMessage"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8985 }));

            // Integer range 1 to 20; a stored 0 or 25 is clamped to 1 or 20.
            RockThrowBurstCount = cfg.Bind("The Elder", "(Rock Throw) BurstCount", 5,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.BurstCount"),
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { Order = 8980 }));

            // Interval may be 0, the lowest bound any float range in this section allows.
            RockThrowBurstInterval = cfg.Bind("The Elder", "(Rock Throw) BurstInterval", 0.2f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.BurstInterval"),
                    new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 8970 }));

            // The prefab name is only stored here; nothing in Bind checks that such a prefab
            // exists.
            RockThrowProjectilePrefab = cfg.Bind("The Elder", "(Rock Throw) Prefab", "troll_throw_projectile",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.Prefab"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8960 }));

            RockThrowSpeed = cfg.Bind("The Elder", "(Rock Throw) Speed", 33f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.Speed"),
                    new AcceptableValueRange<float>(5f, 80f),
                    new ConfigurationManagerAttributes { Order = 8950 }));

            RockThrowArcHeight = cfg.Bind("The Elder", "(Rock Throw) ArcHeight", 3.5f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.ArcHeight"),
                    new AcceptableValueRange<float>(0f, 30f),
                    new ConfigurationManagerAttributes { Order = 8940 }));

            RockThrowDamageBlunt = cfg.Bind("The Elder", "(Rock Throw) DamageBlunt", 20f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.DamageBlunt"),
                    new AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8930 }));

            RockThrowPushForce = cfg.Bind("The Elder", "(Rock Throw) PushForce", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.PushForce"),
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 8925 }));

            RockThrowStartDelay = cfg.Bind("The Elder", "(Rock Throw) StartDelay", 0.1f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.StartDelay"),
                    new AcceptableValueRange<float>(0f, 3f),
                    new ConfigurationManagerAttributes { Order = 8920 }));

            // The tree spawn detect range is a separate entry with its own range of 10 to 100.
            RockThrowDetectRange = cfg.Bind("The Elder", "(Rock Throw) DetectRange", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.DetectRange"),
                    new AcceptableValueRange<float>(5f, 100f),
                    new ConfigurationManagerAttributes { Order = 8910 }));

            // Bool entries pass null for accepted values, since a bool needs no range.
            RockThrowStripeGlowEnabled = cfg.Bind("The Elder", "(Rock Throw) StripeGlowEnabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.StripeGlowEnabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8905 }));

            // Colour is kept as text such as the default "#FF1020"; Bind does not check the
            // format, so parsing is left to whatever reads the value.
            RockThrowStripeGlowColor = cfg.Bind("The Elder", "(Rock Throw) StripeGlowColor", "#FF1020",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.StripeGlowColor"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8903 }));

            // Intensity(글로우 강도, 0.5~10, 기본 3).
            RockThrowStripeGlowIntensity = cfg.Bind("The Elder", "(Rock Throw) StripeGlowIntensity", 3f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockThrow.StripeGlowIntensity"),
                    new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 8902 }));

            // The two numbers match the Order of the last rock throw entry (8902) and of the first
            // rock splash entry (8000) bound next.
            ConfigSectionDivider.Insert(cfg, "The Elder", "(Divider) 1", 8902, 8000);

            RockThrowSplashEnabled = cfg.Bind("The Elder", "(Rock Splash) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockSplash.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 8000 }));

            // Splash radius is floored at 1, so a stored 0 becomes 1.
            RockThrowSplashRadius = cfg.Bind("The Elder", "(Rock Splash) Radius", 4f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockSplash.Radius"),
                    new AcceptableValueRange<float>(1f, 30f),
                    new ConfigurationManagerAttributes { Order = 7990 }));

            RockThrowSplashDamage = cfg.Bind("The Elder", "(Rock Splash) Damage", 10f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockSplash.Damage"),
                    new AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 7980 }));

            RockThrowSplashPushForce = cfg.Bind("The Elder", "(Rock Splash) PushForce", 35f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockSplash.PushForce"),
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 7975 }));

            // Like the prefab setting, the effect name is a plain string and is not looked up
            // here.
            RockThrowSplashVFX = cfg.Bind("The Elder", "(Rock Splash) VFX", "vfx_gdking_stomp",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.RockSplash.VFX"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7970 }));

            // Same pattern: 7970 is the last splash entry and 7000 the first tree spawn entry.
            ConfigSectionDivider.Insert(cfg, "The Elder", "(Divider) 2", 7970, 7000);

            TreeSpawnEnabled = cfg.Bind("The Elder", "(Tree Spawn) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 7000 }));

            // The tree spawn threshold tops out at 99, while the rock throw threshold allows 100.
            TreeSpawnHealthThreshold = cfg.Bind("The Elder", "(Tree Spawn) HPThreshold", 80f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = 6995 }));

            TreeSpawnHPThresholdMessage = cfg.Bind("The Elder", "(Tree Spawn) HPThresholdMessage", "",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.HPThresholdMessage"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6993 }));

            // Bark colour is split into an on/off flag and a colour string, bound as two separate
            // entries.
            TreeSpawnBarkColorEnabled = cfg.Bind("The Elder", "(Tree Spawn) BarkColorEnabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.BarkColorEnabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6990 }));

            // As with the glow colour, any string is accepted here.
            TreeSpawnBarkColor = cfg.Bind("The Elder", "(Tree Spawn) BarkColor", "#1A1A1A",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.BarkColor"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6988 }));

            TreeSpawnInterval = cfg.Bind("The Elder", "(Tree Spawn) Interval", 20f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.Interval"),
                    new AcceptableValueRange<float>(5f, 300f),
                    new ConfigurationManagerAttributes { Order = 6980 }));

            TreeCount = cfg.Bind("The Elder", "(Tree Spawn) Count", 6,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.Count"),
                    new AcceptableValueRange<int>(1, 30),
                    new ConfigurationManagerAttributes { Order = 6970 }));

            TreeSpawnRadius = cfg.Bind("The Elder", "(Tree Spawn) Radius", 2f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.Radius"),
                    new AcceptableValueRange<float>(1f, 10f),
                    new ConfigurationManagerAttributes { Order = 6960 }));

            TreePrefab = cfg.Bind("The Elder", "(Tree Spawn) Prefab", "TentaRoot",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.Prefab"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6950 }));

            TreePlayerDetectRange = cfg.Bind("The Elder", "(Tree Spawn) DetectRange", 80f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.TreeSpawn.DetectRange"),
                    new AcceptableValueRange<float>(10f, 100f),
                    new ConfigurationManagerAttributes { Order = 6940 }));

            // Here the gap is only 10: 6940 is the last tree spawn entry and 6930 the first
            // transform entry.
            ConfigSectionDivider.Insert(cfg, "The Elder", "(Divider) 3", 6940, 6930);

            TransformEnabled = cfg.Bind("The Elder", "(Transform) Enabled", true,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.Transform.Enabled"),
                    null,
                    new ConfigurationManagerAttributes { Order = 6930 }));

            // The default 5 is also the top of the 0.3 to 5 range, so the value can only be
            // lowered from its default.
            TransformScale = cfg.Bind("The Elder", "(Transform) Scale", 5f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.Transform.Scale"),
                    new AcceptableValueRange<float>(0.3f, 5f),
                    new ConfigurationManagerAttributes { Order = 6920 }));

            // Holds the same section name as the literal used by the other entries, so the phase
            // settings land in the same section.
            var phaseSection = "The Elder";

            ConfigSectionDivider.Insert(cfg, "The Elder", "(Divider) 4", 6920, 6000);

            // Bound last with Orders 5000 and 4990, so the phase settings appear at the bottom of
            // the section.
            PhaseMessage = cfg.Bind(phaseSection, "(Phase) Message", "",
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.Phase.Message"),
                    null,
                    new ConfigurationManagerAttributes { Order = 5000 }));

            // Accepts 1 to 100, the same range as the rock throw threshold.
            PhaseMessageHP = cfg.Bind(phaseSection, "(Phase) MessageHP", 50f,
                new ConfigDescription(
                    LocalizationManager.Desc("Elder.Phase.MessageHP"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 4990 }));
        }
    }
}
