/*
 * Defines the user-tunable settings for a dragon boss: an air breath, a ground breath, a fear
 * (lightning) attack, a shockwave, a size change and a phase message. Each setting is a static
 * BepInEx ConfigEntry that the rest of the program reads through a public getter. The entries are
 * assigned only inside Bind, so Bind must run with the plugin's ConfigFile before any property is
 * read; until then every property is null. Bind registers every entry under the one section
 * "Moder", each with a default, a localized description, an optional value range and a display
 * Order. ConfigSectionDivider.Insert calls sit between the groups.
 */
using System;
using BepInEx.Configuration;

namespace bossadd
{
    /// <summary>
    /// This is a static holder, so every reader shares the same entry objects. Reading an entry's
    /// Value returns its current setting rather than a copy taken when Bind ran, so a caller that
    /// stores Value once will not see later edits.
    /// </summary>
    public static class ModerConfig
    {
        /// <summary>
        /// The private setters mean only Bind in this class can replace these properties. Any code
        /// can still change a setting by writing to the shared entry's Value, and every other
        /// reader of that entry will see the change.
        /// </summary>
        public static ConfigEntry<bool>  AirBreathEnabled               { get; private set; }
        public static ConfigEntry<float> AirBreathCooldown              { get; private set; }
        public static ConfigEntry<float> AirBreathTickInterval          { get; private set; }
        public static ConfigEntry<float> AirBreathDuration              { get; private set; }
        public static ConfigEntry<float> AirBreathRange                 { get; private set; }
        public static ConfigEntry<float> AirBreathAngle                 { get; private set; }
        public static ConfigEntry<float> AirBreathDamageFrost           { get; private set; }
        public static ConfigEntry<float> AirBreathDamageBlunt           { get; private set; }
        public static ConfigEntry<float> AirBreathStaggerMult           { get; private set; }
        public static ConfigEntry<string> AirBreathVFX                  { get; private set; }
        public static ConfigEntry<float> AirBreathMinAltitude           { get; private set; }
        /// <summary>
        /// This uses the same 1 to 100 range as FearHPThreshold and PhaseMessageHP. BepInEx clamps
        /// a value that falls outside an AcceptableValueRange, so 0 or 150 written in the file is
        /// read back as 1 or 100.
        /// </summary>
        public static ConfigEntry<float> AirBreathHPThreshold           { get; private set; }
        /// <summary>
        /// String entries here are bound without a value range. Whatever text the user enters is
        /// stored as typed, and any parsing or handling of blank text is left to the code that
        /// reads it.
        /// </summary>
        public static ConfigEntry<string> AirBreathHPThresholdMessage { get; private set; }
        /// <summary>
        /// These two phase properties are declared among the air-breath entries but are bound last
        /// in Bind with the lowest Order values. Where a property is declared therefore says
        /// nothing about where its setting is listed.
        /// </summary>
        public static ConfigEntry<string> PhaseMessage                 { get; private set; }
        public static ConfigEntry<float> PhaseMessageHP                { get; private set; }
        public static ConfigEntry<bool>  AirBreathFurColorEnabled      { get; private set; }
        /// <summary>
        /// The default is a '#' followed by six hex digits. Bind attaches no validator, so a
        /// malformed string is stored unchanged and can only fail later, wherever it is parsed.
        /// </summary>
        public static ConfigEntry<string> AirBreathFurColor             { get; private set; }
        public static ConfigEntry<float> AirBreathFurColorIntensity    { get; private set; }
        public static ConfigEntry<float> AirBreathFurBrightnessThreshold { get; private set; }

        /// <summary>
        /// The ground-breath group mirrors the air-breath group's tick, duration, range, angle,
        /// damage and stagger entries. It adds Height and PushForce and has no cooldown, VFX,
        /// altitude or colour entries.
        /// </summary>
        public static ConfigEntry<bool>  GroundBreathEnabled            { get; private set; }
        public static ConfigEntry<float> GroundBreathTickInterval       { get; private set; }
        public static ConfigEntry<float> GroundBreathDuration           { get; private set; }
        public static ConfigEntry<float> GroundBreathRange              { get; private set; }
        public static ConfigEntry<float> GroundBreathAngle              { get; private set; }
        public static ConfigEntry<float> GroundBreathHeight             { get; private set; }
        public static ConfigEntry<float> GroundBreathDamageFrost        { get; private set; }
        public static ConfigEntry<float> GroundBreathDamageBlunt        { get; private set; }
        public static ConfigEntry<float> GroundBreathPushForce          { get; private set; }
        public static ConfigEntry<float> GroundBreathStaggerMult        { get; private set; }

        // ── Dragon Shockwave (Strike) ──
        public static ConfigEntry<bool>  StrikeEnabled                  { get; private set; }
        /// <summary>
        /// This flag is separate from StrikeEnabled at the configuration level. Nothing in this
        /// class links the two, so any precedence between them is decided by the code that reads
        /// them.
        /// </summary>
        public static ConfigEntry<bool>  StrikeTakeoffEnabled           { get; private set; }
        public static ConfigEntry<float> StrikeRadius                   { get; private set; }
        public static ConfigEntry<float> StrikeExpandDuration           { get; private set; }
        public static ConfigEntry<float> StrikeDamageBlunt              { get; private set; }
        public static ConfigEntry<float> StrikePushForce                { get; private set; }
        /// <summary>
        /// The vertical push has a 0 to 100 range, one tenth of StrikePushForce's 0 to 1000 cap.
        /// Its default is 10 against StrikePushForce's 130.
        /// </summary>
        public static ConfigEntry<float> StrikePushForceY               { get; private set; }
        public static ConfigEntry<float> StrikeStaggerMult              { get; private set; }
        public static ConfigEntry<string> StrikeImpactVFX               { get; private set; }
        public static ConfigEntry<float> StrikeImpactVFXScale           { get; private set; }

        // ── Dragon Fear (Lightning) ──
        public static ConfigEntry<bool>  FearEnabled                    { get; private set; }
        public static ConfigEntry<float> FearHPThreshold               { get; private set; }
        public static ConfigEntry<string> FearHPThresholdMessage        { get; private set; }
        public static ConfigEntry<float> FearTargetRadius               { get; private set; }
        public static ConfigEntry<float> FearDelay                      { get; private set; }
        public static ConfigEntry<float> FearImpactRadius               { get; private set; }
        public static ConfigEntry<float> FearDamageLightning             { get; private set; }
        public static ConfigEntry<float> FearDamagePierce                { get; private set; }
        public static ConfigEntry<float> FearPushForce                   { get; private set; }
        public static ConfigEntry<float> FearStaggerMult                 { get; private set; }
        public static ConfigEntry<float> FearShockSlowPercent            { get; private set; }
        public static ConfigEntry<float> FearShockDuration               { get; private set; }
        /// <summary>
        /// FearMeleeRangeThreshold and the two interval entries below all have a lower bound of 1,
        /// so clamping can never bring any of them to zero.
        /// </summary>
        public static ConfigEntry<float> FearMeleeRangeThreshold          { get; private set; }
        public static ConfigEntry<float> FearNoMeleeCastInterval          { get; private set; }
        public static ConfigEntry<float> FearForcedTriggerMinInterval     { get; private set; }
        public static ConfigEntry<string> FearMessage                    { get; private set; }
        public static ConfigEntry<float> FearImpactVFXScaleMultiplier    { get; private set; }
        public static ConfigEntry<bool>  FearHornGlowEnabled             { get; private set; }
        public static ConfigEntry<string> FearHornGlowColor               { get; private set; }
        public static ConfigEntry<float> FearHornGlowIntensity            { get; private set; }
        public static ConfigEntry<float> FearHornGlowScale                { get; private set; }

        // ── Dragon Size Modifier ──
        public static ConfigEntry<bool>  TransformEnabled                   { get; private set; }
        /// <summary>
        /// TransformScale is clamped to 0.3 through 5 with a default of 1. Because the lower bound
        /// is above zero, a zero or negative scale cannot come out of this entry.
        /// </summary>
        public static ConfigEntry<float> TransformScale                     { get; private set; }


        /// <summary>
        /// Bind registers every entry in turn. For a key already stored in the config file,
        /// cfg.Bind keeps the stored value and uses the default shown here only when the key is
        /// missing. Changing a default in this method therefore does not alter existing users'
        /// files. The entries are bound in roughly the order they are listed, with Order values
        /// falling from 9000 to 1690.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // ── エアブレス（全体攻撃）設定 ──
            AirBreathEnabled = cfg.Bind(
                "Moder", "(Air Breath) Enabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 9000 }));

            // HP threshold
            AirBreathHPThreshold = cfg.Bind(
                "Moder", "(Air Breath) HPThreshold", 50f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.HPThreshold"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 8995 }));

            // Order 8992 places this entry between HPThreshold (8995) and Cooldown (8990). The
            // gaps left between Order numbers mean a new entry can take an unused value between
            // its neighbours without renumbering the rest.
            AirBreathHPThresholdMessage = cfg.Bind(
                "Moder", "(Air Breath) HPThresholdMessage", "",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 8992 }));

            // The cooldown is clamped to 1 through 60 with a default of 8. The lower bound of 1
            // keeps the value from reaching zero.
            AirBreathCooldown = cfg.Bind(
                "Moder", "(Air Breath) Cooldown", 8f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Cooldown"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 60f),
                    new ConfigurationManagerAttributes { Order = 8990 }));
            // The TickInterval range (0.1 to 2) and the Duration range (0.5 to 10) are the same as
            // the ground breath's. With the defaults, 2.5 / 0.25 = 10, so Duration holds ten
            // TickIntervals. At the extremes, 10 / 0.1 = 100, while 0.5 / 2 = 0.25, which makes
            // the interval longer than the whole duration.
            AirBreathTickInterval = cfg.Bind(
                "Moder", "(Air Breath) TickInterval", 0.25f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.TickInterval"), new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2f),
                    new ConfigurationManagerAttributes { Order = 8985 }));
            AirBreathDuration = cfg.Bind(
                "Moder", "(Air Breath) Duration", 2.5f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Duration"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 8982 }));
            // The air range is clamped to 5 through 80, twice the ground breath's cap of 40. Both
            // breaths have a default of 35.
            AirBreathRange = cfg.Bind(
                "Moder", "(Air Breath) Range", 35f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Range"), new BepInEx.Configuration.AcceptableValueRange<float>(5f, 80f),
                    new ConfigurationManagerAttributes { Order = 8980 }));
            // Both breaths use an angle range of 10 to 180 with a default of 30. The narrowest
            // setting is therefore 10, never 0.
            AirBreathAngle = cfg.Bind(
                "Moder", "(Air Breath) Angle", 30f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.Angle"), new BepInEx.Configuration.AcceptableValueRange<float>(10f, 180f),
                    new ConfigurationManagerAttributes { Order = 8970 }));
            // Damage ranges start at 0, so each damage type can be switched off on its own while
            // the attack stays enabled. The default frost-to-blunt split is 100 to 10.
            AirBreathDamageFrost = cfg.Bind(
                "Moder", "(Air Breath) DamageFrost", 100f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.DamageFrost"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8960 }));
            AirBreathDamageBlunt = cfg.Bind(
                "Moder", "(Air Breath) DamageBlunt", 10f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.DamageBlunt"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8950 }));
            // The stagger multiplier is clamped to 0 through 5. Both breaths have a default of
            // 0.3, while the fear and shockwave attacks default to 1.
            AirBreathStaggerMult = cfg.Bind(
                "Moder", "(Air Breath) StaggerMult", 0.3f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.StaggerMult"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 8945 }));
            // This holds a plain effect name with no validation here. A name that matches nothing
            // is still stored, and what happens with it is left to the code that looks it up.
            AirBreathVFX = cfg.Bind(
                "Moder", "(Air Breath) VFX", "vfx_dragon_coldbreath",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.VFX"), null,
                    new ConfigurationManagerAttributes { Order = 8940 }));
            // MinAltitude is clamped to 0 through 30 with a default of 8. A value of 0 is allowed.
            AirBreathMinAltitude = cfg.Bind(
                "Moder", "(Air Breath) MinAltitude", 8f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.MinAltitude"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 30f),
                    new ConfigurationManagerAttributes { Order = 8930 }));

            // The four fur-colour entries use the consecutive Order values 8897 down to 8894,
            // which keeps them together at the end of the air-breath group.
            AirBreathFurColorEnabled = cfg.Bind(
                "Moder", "(Air Breath) FurColorEnabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.FurColorEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 8897 }));
            AirBreathFurColor = cfg.Bind(
                "Moder", "(Air Breath) FurColor", "#1FA2FF",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.FurColor"), null,
                    new ConfigurationManagerAttributes { Order = 8896 }));
            // The intensity is clamped to 0.5 through 3 with a default of 2.0. Its lower bound is
            // above zero.
            AirBreathFurColorIntensity = cfg.Bind(
                "Moder", "(Air Breath) FurColorIntensity", 2.0f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.FurColorIntensity"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 3f),
                    new ConfigurationManagerAttributes { Order = 8895 }));
            // The threshold is clamped to 0.1 through 0.95 with a default of 0.6. Both bounds lie
            // strictly inside 0 to 1, so neither extreme can be set.
            AirBreathFurBrightnessThreshold = cfg.Bind(
                "Moder", "(Air Breath) FurBrightnessThreshold", 0.6f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.AirBreath.FurBrightnessThreshold"), new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 0.95f),
                    new ConfigurationManagerAttributes { Order = 8894 }));

            // The divider is passed 8894 and 8890, which are the Order of the last air-breath
            // entry above it and the first ground-breath entry below it. Each divider call uses
            // its own key, from "(Divider) 1" to "(Divider) 5".
            ConfigSectionDivider.Insert(cfg, "Moder", "(Divider) 1", 8894, 8890);

            // ── 「地面走行型ブレス」設定 ──
            GroundBreathEnabled = cfg.Bind(
                "Moder", "(Ground Breath) Enabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 8890 }));
            // The ground-breath entries take Orders from 8890 down to 8815, so they stay listed
            // between the first and second dividers.
            GroundBreathTickInterval = cfg.Bind(
                "Moder", "(Ground Breath) TickInterval", 0.25f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.TickInterval"), new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 2f),
                    new ConfigurationManagerAttributes { Order = 8880 }));
            GroundBreathDuration = cfg.Bind(
                "Moder", "(Ground Breath) Duration", 2.5f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Duration"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 8875 }));
            // The range is clamped to 2 through 40. The default of 35 sits near the top of that
            // range, so raising it leaves little room before the clamp applies.
            GroundBreathRange = cfg.Bind(
                "Moder", "(Ground Breath) Range", 35f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Range"), new BepInEx.Configuration.AcceptableValueRange<float>(2f, 40f),
                    new ConfigurationManagerAttributes { Order = 8870 }));
            GroundBreathAngle = cfg.Bind(
                "Moder", "(Ground Breath) Angle", 30f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Angle"), new BepInEx.Configuration.AcceptableValueRange<float>(10f, 180f),
                    new ConfigurationManagerAttributes { Order = 8860 }));
            // Height is clamped to 0 through 5 with a default of 1.0. Zero is allowed.
            GroundBreathHeight = cfg.Bind(
                "Moder", "(Ground Breath) Height", 1.0f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.Height"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 8850 }));
            GroundBreathDamageFrost = cfg.Bind(
                "Moder", "(Ground Breath) DamageFrost", 100f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.DamageFrost"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8840 }));
            GroundBreathDamageBlunt = cfg.Bind(
                "Moder", "(Ground Breath) DamageBlunt", 10f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.DamageBlunt"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 8830 }));
            // The ground-breath push is capped at 200, the same as FearPushForce. StrikePushForce
            // allows up to 1000.
            GroundBreathPushForce = cfg.Bind(
                "Moder", "(Ground Breath) PushForce", 20f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.PushForce"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 8820 }));
            GroundBreathStaggerMult = cfg.Bind(
                "Moder", "(Ground Breath) StaggerMult", 0.3f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.GroundBreath.StaggerMult"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 8815 }));

            // The second divider is passed 8815, the Order of the last ground-breath entry, and
            // 8000, the Order of the first fear entry. This leaves a wide unused band of Order
            // numbers between the two groups.
            ConfigSectionDivider.Insert(cfg, "Moder", "(Divider) 2", 8815, 8000);

            // ── ドラゴンの恐怖（雷撃）設定 ──
            FearEnabled = cfg.Bind(
                "Moder", "(Dragon Fear) Enabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 8000 }));
            // The fear threshold defaults to 70, compared with 50 for the air breath. With the
            // defaults, the two thresholds are set at different points on the same 1 to 100 scale.
            FearHPThreshold = cfg.Bind(
                "Moder", "(Dragon Fear) HPThreshold", 70f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HPThreshold"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 7990 }));
            FearHPThresholdMessage = cfg.Bind(
                "Moder", "(Dragon Fear) HPThresholdMessage", "",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 7985 }));
            // TargetRadius is clamped to 1 through 200 with a default of 100, which is twice the
            // shockwave's default radius of 50.
            FearTargetRadius = cfg.Bind(
                "Moder", "(Dragon Fear) TargetRadius", 100f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.TargetRadius"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 200f),
                    new ConfigurationManagerAttributes { Order = 7970 }));
            // Delay is clamped to 0 through 5 with a default of 0.5. Zero is allowed.
            FearDelay = cfg.Bind(
                "Moder", "(Dragon Fear) Delay", 0.5f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Delay"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 7960 }));
            // ImpactRadius is clamped to 0.5 through 20 with a default of 4. This is much smaller
            // than TargetRadius, whose default is 100.
            FearImpactRadius = cfg.Bind(
                "Moder", "(Dragon Fear) ImpactRadius", 4f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ImpactRadius"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 20f),
                    new ConfigurationManagerAttributes { Order = 7950 }));
            FearDamageLightning = cfg.Bind(
                "Moder", "(Dragon Fear) DamageLightning", 40f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.DamageLightning"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 7940 }));
            FearDamagePierce = cfg.Bind(
                "Moder", "(Dragon Fear) DamagePierce", 20f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.DamagePierce"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 7935 }));
            FearPushForce = cfg.Bind(
                "Moder", "(Dragon Fear) PushForce", 50f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.PushForce"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 7930 }));
            FearStaggerMult = cfg.Bind(
                "Moder", "(Dragon Fear) StaggerMult", 1f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.StaggerMult"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 7920 }));
            // The slow is held on a 0 to 100 scale with a default of 80. How that number is turned
            // into a slow factor is decided by the code that reads it, not here.
            FearShockSlowPercent = cfg.Bind(
                "Moder", "(Dragon Fear) ShockSlowPercent", 80f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ShockSlowPercent"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 7910 }));
            // ShockDuration is clamped to 0.5 through 30 with a default of 8. Its lower bound is
            // above zero.
            FearShockDuration = cfg.Bind(
                "Moder", "(Dragon Fear) ShockDuration", 8f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ShockDuration"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { Order = 7900 }));
            // The range is 1 to 30 with a default of 20, and the interval entries below it must be
            // at least 1. All three are plain floats here, and this class does not enforce any
            // relation between them.
            FearMeleeRangeThreshold = cfg.Bind(
                "Moder", "(Dragon Fear) MeleeRangeThreshold", 20f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.MeleeRangeThreshold"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 30f),
                    new ConfigurationManagerAttributes { Order = 7895 }));
            // NoMeleeCastInterval is clamped to 1 through 60 with a default of 3.
            FearNoMeleeCastInterval = cfg.Bind(
                "Moder", "(Dragon Fear) NoMeleeCastInterval", 3f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.NoMeleeCastInterval"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 60f),
                    new ConfigurationManagerAttributes { Order = 7890 }));
            // ForcedTriggerMinInterval is clamped to 1 through 120 with a default of 10.
            FearForcedTriggerMinInterval = cfg.Bind(
                "Moder", "(Dragon Fear) ForcedTriggerMinInterval", 10f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ForcedTriggerMinInterval"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 120f),
                    new ConfigurationManagerAttributes { Order = 7888 }));
            // This is the only message entry here with non-empty default text. It is stored as
            // typed and has no validator.
            FearMessage = cfg.Bind(
                "Moder", "(Dragon Fear) Message", "쾅",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.Message"), null,
                    new ConfigurationManagerAttributes { Order = 7885 }));
            // The multiplier is clamped to 0.05 through 10 with a default of 1. This is a wider
            // range than StrikeImpactVFXScale's 0.1 to 5.
            FearImpactVFXScaleMultiplier = cfg.Bind(
                "Moder", "(Dragon Fear) ImpactVFXScaleMultiplier", 1f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.ImpactVFXScaleMultiplier"), new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 10f),
                    new ConfigurationManagerAttributes { Order = 7880 }));
            // The four horn-glow entries use the consecutive Order values 7878 down to 7875,
            // matching the consecutive numbering of the air-breath fur-colour entries.
            FearHornGlowEnabled = cfg.Bind(
                "Moder", "(Dragon Fear) HornGlowEnabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HornGlowEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 7878 }));
            // The colour text is stored exactly as entered. No format is checked at bind time.
            FearHornGlowColor = cfg.Bind(
                "Moder", "(Dragon Fear) HornGlowColor", "#F0FFFF",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HornGlowColor"), null,
                    new ConfigurationManagerAttributes { Order = 7877 }));
            FearHornGlowIntensity = cfg.Bind(
                "Moder", "(Dragon Fear) HornGlowIntensity", 3f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HornGlowIntensity"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 7876 }));
            // HornGlowScale is clamped to 0.5 through 10 with a default of 4. Its range matches
            // HornGlowIntensity's.
            FearHornGlowScale = cfg.Bind(
                "Moder", "(Dragon Fear) HornGlowScale", 4f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonFear.HornGlowScale"), new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 7875 }));

            // ── ドラゴンの衝撃波設定 ──
            ConfigSectionDivider.Insert(cfg, "Moder", "(Divider) 3", 7875, 7000);
            // The third divider above is passed 7875 and 7000, which are the Order of the last
            // fear entry and the Order of this first shockwave entry.
            StrikeEnabled = cfg.Bind(
                "Moder", "(Dragon Shockwave) Enabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 7000 }));
            StrikeTakeoffEnabled = cfg.Bind(
                "Moder", "(Dragon Shockwave) TakeoffEnabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.TakeoffEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 6995 }));
            // The radius is clamped to 5 through 100 with a default of 50.
            StrikeRadius = cfg.Bind(
                "Moder", "(Dragon Shockwave) Radius", 50f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.Radius"), new BepInEx.Configuration.AcceptableValueRange<float>(5f, 100f),
                    new ConfigurationManagerAttributes { Order = 6990 }));
            // ExpandDuration is clamped to 0.3 through 8 with a default of 4. Its lower bound is
            // above zero.
            StrikeExpandDuration = cfg.Bind(
                "Moder", "(Dragon Shockwave) ExpandDuration", 4f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ExpandDuration"), new BepInEx.Configuration.AcceptableValueRange<float>(0.3f, 8f),
                    new ConfigurationManagerAttributes { Order = 6988 }));
            StrikeDamageBlunt = cfg.Bind(
                "Moder", "(Dragon Shockwave) DamageBlunt", 40f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.DamageBlunt"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 6985 }));
            // The push force allows the widest range in this class, 0 to 1000, with a default of
            // 130.
            StrikePushForce = cfg.Bind(
                "Moder", "(Dragon Shockwave) PushForce", 130f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.PushForce"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1000f),
                    new ConfigurationManagerAttributes { Order = 6980 }));
            StrikePushForceY = cfg.Bind(
                "Moder", "(Dragon Shockwave) PushForceY", 10f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.PushForceY"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 6970 }));
            // Order 6975 lists this entry between PushForce (6980) and PushForceY (6970), even
            // though Bind registers it after PushForceY.
            StrikeStaggerMult = cfg.Bind(
                "Moder", "(Dragon Shockwave) StaggerMult", 1f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.StaggerMult"), new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 6975 }));
            // This holds a plain effect name, stored without validation, in the same way as
            // AirBreathVFX.
            StrikeImpactVFX = cfg.Bind(
                "Moder", "(Dragon Shockwave) ImpactVFX", "vfx_gdking_stomp",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ImpactVFX"), null,
                    new ConfigurationManagerAttributes { Order = 6973 }));
            // The impact effect scale is clamped to 0.1 through 5 with a default of 1.
            StrikeImpactVFXScale = cfg.Bind(
                "Moder", "(Dragon Shockwave) ImpactVFXScale", 1f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.DragonShockwave.ImpactVFXScale"), new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 6972 }));

            // ── Size Modifier ──
            ConfigSectionDivider.Insert(cfg, "Moder", "(Divider) 4", 6972, 6960);
            // The fourth divider above is passed 6972, the Order of the last shockwave entry, and
            // 6960, the Order of this entry.
            TransformEnabled = cfg.Bind(
                "Moder", "(Transform) Enabled", true,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.Transform.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 6960 }));
            // The scale is clamped to 0.3 through 5 with a default of 1. A value of 2 reads back
            // as 2, while 0.1 reads back as 0.3.
            TransformScale = cfg.Bind(
                "Moder", "(Transform) Scale", 1f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.Transform.Scale"), new BepInEx.Configuration.AcceptableValueRange<float>(0.3f, 5f),
                    new ConfigurationManagerAttributes { Order = 6950 }));

            // ── Phase ──
            ConfigSectionDivider.Insert(cfg, "Moder", "(Divider) 5", 6950, 2000);
            // The fifth divider is passed 6950 and 2000, while this entry uses Order 1700. The
            // phase entries therefore come after every other group in this section.
            PhaseMessage = cfg.Bind(
                "Moder", "(Phase) Message", "",
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.Phase.Message"), null,
                    new ConfigurationManagerAttributes { Order = 1700 }));
            // The default of 50 matches AirBreathHPThreshold's default, and the range is the same
            // 1 to 100, clamped the same way.
            PhaseMessageHP = cfg.Bind(
                "Moder", "(Phase) MessageHP", 50f,
                new BepInEx.Configuration.ConfigDescription(LocalizationManager.Desc("Moder.Phase.MessageHP"), new BepInEx.Configuration.AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 1690 }));
        }
    }
}
