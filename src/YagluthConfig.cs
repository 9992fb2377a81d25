/*
 * Registers the Yagluth boss settings with a BepInEx ConfigFile and exposes each resulting
 * ConfigEntry through a static property for other code to read. Bind must run before any property
 * is read, because every property starts as null and is assigned only there. Each entry goes into
 * the single section "Yagluth" and gets four things: a key prefixed with a group tag in
 * parentheses, a description from LocalizationManager.Desc keyed by a dotted id, an optional
 * AcceptableValueRange, and an Order value. Between groups, ConfigSectionDivider.Insert is called
 * with the Order of the last entry above it and the Order of the first entry below it.
 */
namespace bossadd;

using BepInEx.Configuration;

/// <summary>
/// Yagluth pattern-tuning knobs: Beam, Curse, Meteor, Forced pattern,
/// Head pattern and Enervate VFX. All keys live in section "Yagluth".
/// </summary>
public static class YagluthConfig
{
  // ───── Beam ─────
  public static ConfigEntry<bool>  BeamEnabled          { get; private set; } = null!;
  /// <summary>
  /// Like every property in this class, this holds null until Bind assigns it, so reading it
  /// earlier throws on access to Value. The private setter means only this class can swap the entry
  /// object, while callers can still read or set its Value.
  /// </summary>
  public static ConfigEntry<float> BeamHPThreshold      { get; private set; } = null!;
  /// <summary>
  /// Bound with an empty default and no acceptable-value list, so whatever text a user enters is
  /// kept unchanged.
  /// </summary>
  public static ConfigEntry<string> BeamHPThresholdMessage { get; private set; } = null!;
  /// <summary>
  /// Free text with default "beam"; no list of allowed values is given, so an unknown name is not
  /// rejected when it is bound.
  /// </summary>
  public static ConfigEntry<string> BeamAttackAnim      { get; private set; } = null!;
  /// <summary>
  /// Default 2 within a range of 0 to 10.
  /// </summary>
  public static ConfigEntry<float> BeamHeight           { get; private set; } = null!;
  /// <summary>
  /// Default 5 within a range of 0 to 45.
  /// </summary>
  public static ConfigEntry<float> BeamWobbleAngle      { get; private set; } = null!;
  /// <summary>
  /// Range 0.2 to 3 with default 0.75, so zero cannot be stored here.
  /// </summary>
  public static ConfigEntry<float> BeamWobblePeriod     { get; private set; } = null!;
  /// <summary>
  /// Default 360 is the top of the 5 to 360 range, so the default cannot be raised through this
  /// entry.
  /// </summary>
  public static ConfigEntry<float> BeamTrackingRotSpeed { get; private set; } = null!;
  /// <summary>
  /// Range 0.5 to 4 with default 2.
  /// </summary>
  public static ConfigEntry<float> BeamFireRateMultiplier { get; private set; } = null!;
  /// <summary>
  /// This and the next entry share the range 0 to 500, with defaults 8 and 5.
  /// </summary>
  public static ConfigEntry<float> BeamDamageFire       { get; private set; } = null!;
  public static ConfigEntry<float> BeamDamageBlunt      { get; private set; } = null!;
  /// <summary>
  /// Default 15 within a range of 0 to 200.
  /// </summary>
  public static ConfigEntry<float> BeamPushForce        { get; private set; } = null!;
  /// <summary>
  /// Default 0.3 within a range of 0 to 5.
  /// </summary>
  public static ConfigEntry<float> BeamStaggerMult      { get; private set; } = null!;

  // ───── Curse ─────
  public static ConfigEntry<bool>  CurseEnabled         { get; private set; } = null!;
  /// <summary>
  /// Default 80, with the same 1 to 100 range as the Beam and Meteor thresholds, whose defaults are
  /// 70 and 20.
  /// </summary>
  public static ConfigEntry<float> CurseHPThreshold     { get; private set; } = null!;
  public static ConfigEntry<string> CurseHPThresholdMessage { get; private set; } = null!;
  /// <summary>
  /// Free text with default "nova", not checked against any list.
  /// </summary>
  public static ConfigEntry<string> CurseAttackAnim     { get; private set; } = null!;
  /// <summary>
  /// Default 0 is the bottom of its 0 to 3 range.
  /// </summary>
  public static ConfigEntry<float> CurseRingSpawnDelay  { get; private set; } = null!;
  /// <summary>
  /// Clamped only to its own range of 0 to 50. Bind sets no relation between this start value and
  /// the range of RingRadius.
  /// </summary>
  public static ConfigEntry<float> CurseRingStartRadius { get; private set; } = null!;
  /// <summary>
  /// Default 100 is also the maximum of the 5 to 100 range.
  /// </summary>
  public static ConfigEntry<float> CurseRingRadius      { get; private set; } = null!;
  /// <summary>
  /// Range 0.3 to 8 with default 3, so zero cannot be stored.
  /// </summary>
  public static ConfigEntry<float> CurseRingExpandDuration { get; private set; } = null!;
  /// <summary>
  /// The range 1 to 99 excludes both 0 and 100; default 30.
  /// </summary>
  public static ConfigEntry<float> CurseHpSnapPercent   { get; private set; } = null!;
  public static ConfigEntry<float> CurseDuration        { get; private set; } = null!;
  /// <summary>
  /// Default 1 within a range of 0 to 20.
  /// </summary>
  public static ConfigEntry<float> CurseJumpAvoidHeight { get; private set; } = null!;
  /// <summary>
  /// Default 0 is the bottom of the 0 to 500 range.
  /// </summary>
  public static ConfigEntry<float> CurseBonusDamage     { get; private set; } = null!;
  /// <summary>
  /// Stored as plain text with a '#'-prefixed default; Bind does no format check, so any string is
  /// accepted.
  /// </summary>
  public static ConfigEntry<string> CurseIconTint       { get; private set; } = null!;

  // ───── Meteor ─────
  public static ConfigEntry<bool>  MeteorEnabled        { get; private set; } = null!;
  /// <summary>
  /// Declared before the threshold entries but bound after them, with Order 6985 placing it below
  /// the threshold message. Default "spawn_meteors", free text.
  /// </summary>
  public static ConfigEntry<string> MeteorProjectileNameFilter { get; private set; } = null!;
  public static ConfigEntry<float> MeteorHPThreshold    { get; private set; } = null!;
  public static ConfigEntry<string> MeteorHPThresholdMessage { get; private set; } = null!;
  /// <summary>
  /// Both multipliers here use the range 1 to 3 with default 2. A stored 0.5 is clamped up to 1.
  /// </summary>
  public static ConfigEntry<float> MeteorCountMultiplier { get; private set; } = null!;
  public static ConfigEntry<float> MeteorFallSpeedMultiplier { get; private set; } = null!;

  // ───── Forced pattern ─────
  public static ConfigEntry<bool>  ForcedPatternEnabled       { get; private set; } = null!;
  /// <summary>
  /// Range 1 to 99, unlike the other three HP thresholds, which reach 100. Default 5.
  /// </summary>
  public static ConfigEntry<float> ForcedPatternHPThreshold   { get; private set; } = null!;
  public static ConfigEntry<string> ForcedPatternHPThresholdMessage { get; private set; } = null!;
  /// <summary>
  /// This and the threshold message above both default to empty text.
  /// </summary>
  public static ConfigEntry<string> ForcedPatternMessage      { get; private set; } = null!;

  // ───── Head pattern ─────
  public static ConfigEntry<bool>  HeadPatternEnabled            { get; private set; } = null!;
  /// <summary>
  /// Range 0.2 to 10 with default 0.7.
  /// </summary>
  public static ConfigEntry<float> HeadModelScale                { get; private set; } = null!;
  /// <summary>
  /// The range -5 to 5 allows negative values; default 0.
  /// </summary>
  public static ConfigEntry<float> HeadModelYOffset              { get; private set; } = null!;
  /// <summary>
  /// Order 6817 places this between ModelScale (6820) and ModelYOffset (6815) in the ordered view,
  /// although it is bound after both.
  /// </summary>
  public static ConfigEntry<float> HeadHitboxScale               { get; private set; } = null!;
  /// <summary>
  /// Range 0.05 to 1 with default 0.5.
  /// </summary>
  public static ConfigEntry<float> HeadMaxHealthRatio            { get; private set; } = null!;
  /// <summary>
  /// The only integer entry in the class. AcceptableValueRange&lt;int&gt; keeps it between 1 and
  /// 50, so a stored 0 becomes 1.
  /// </summary>
  public static ConfigEntry<int>   HeadBeamProjectileCount       { get; private set; } = null!;
  /// <summary>
  /// Range 0.05 to 2 with default 0.7.
  /// </summary>
  public static ConfigEntry<float> HeadBeamSpeedMultiplier       { get; private set; } = null!;
  /// <summary>
  /// Range 0.05 to 3 with default 1.
  /// </summary>
  public static ConfigEntry<float> HeadBeamDamageMultiplier      { get; private set; } = null!;
  /// <summary>
  /// Range 0.5 to 30 with default 2.
  /// </summary>
  public static ConfigEntry<float> HeadBeamAttackInterval        { get; private set; } = null!;
  /// <summary>
  /// Declared after AttackInterval but bound after InvulnMessage with Order 6675, so it shows below
  /// that message. Range 0.02 to 2 with default 0.12.
  /// </summary>
  public static ConfigEntry<float> HeadBeamBurstInterval         { get; private set; } = null!;
  /// <summary>
  /// One of most message entries here that default to empty text.
  /// </summary>
  public static ConfigEntry<string> HeadInvulnMessage            { get; private set; } = null!;
  public static ConfigEntry<string> HeadWrongMessage             { get; private set; } = null!;
  /// <summary>
  /// Range 0.5 to 10 with default 2.
  /// </summary>
  public static ConfigEntry<float> HeadHealVFXScale              { get; private set; } = null!;
  /// <summary>
  /// Range 0 to 1 with default 0.5.
  /// </summary>
  public static ConfigEntry<float> HeadColorBrightness           { get; private set; } = null!;
  /// <summary>
  /// Range 1 to 60 with default 5.
  /// </summary>
  public static ConfigEntry<float> HeadWrongEnervateDuration     { get; private set; } = null!;
  /// <summary>
  /// Default 50 is the top of the 0 to 50 range.
  /// </summary>
  public static ConfigEntry<float> HeadWrongBossHealPercent      { get; private set; } = null!;
  /// <summary>
  /// Unlike most message entries, this one and the next have non-empty default text. Bind does not
  /// build that text from the value of StunDuration.
  /// </summary>
  public static ConfigEntry<string> HeadCorrectMessage           { get; private set; } = null!;
  public static ConfigEntry<string> HeadCorrectNoStunMessage     { get; private set; } = null!;
  /// <summary>
  /// Range 1 to 60 with default 10.
  /// </summary>
  public static ConfigEntry<float> HeadStunDuration              { get; private set; } = null!;
  /// <summary>
  /// Free text with default "fx_chainlightning_hit", not checked against anything when bound.
  /// </summary>
  public static ConfigEntry<string> HeadStunVFX                  { get; private set; } = null!;
  /// <summary>
  /// Range 0.05 to 5 with default 0.25, so zero cannot be stored.
  /// </summary>
  public static ConfigEntry<float> HeadStunVFXInterval           { get; private set; } = null!;
  public static ConfigEntry<float> HeadStunVFXScale              { get; private set; } = null!;
  /// <summary>
  /// Range 5 to 1800 with default 300.
  /// </summary>
  public static ConfigEntry<float> HeadTimeLimit                 { get; private set; } = null!;
  /// <summary>
  /// Non-empty default text, like CorrectMessage.
  /// </summary>
  public static ConfigEntry<string> HeadTimeoutMessage           { get; private set; } = null!;
  /// <summary>
  /// Range 0.1 to 3 with default 0.5.
  /// </summary>
  public static ConfigEntry<float> HeadTimerScale                { get; private set; } = null!;

  // ───── Enervate VFX ─────
  public static ConfigEntry<float> EnervateVFXScale              { get; private set; } = null!;

  /// <summary>
  /// Binds every entry in group order: Beam, Curse, Meteor, Forced Pattern, Head Pattern, Enervate.
  /// It needs a ConfigFile from the caller. For each key, BepInEx Bind reads a value already in the
  /// file if one exists, otherwise it uses the given default, and it returns an entry that this
  /// method stores in the matching property. On the same ConfigFile, a second call with an existing
  /// section and key gets back the entry already registered. Values outside an AcceptableValueRange
  /// are clamped to it.
  /// </summary>
  public static void Bind(ConfigFile cfg)
  {
    // ---------- Beam ----------
    BeamEnabled = cfg.Bind("Yagluth", "(Beam) Enabled", true,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.Enabled"), null,
        new ConfigurationManagerAttributes { Order = 9000 }));
    // Worked clamp: a file value of 150 loads as 100, and 0.5 loads as 1, because of the 1 to 100
    // range.
    BeamHPThreshold = cfg.Bind("Yagluth", "(Beam) HPThreshold", 70f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.HPThreshold"), new AcceptableValueRange<float>(1f, 100f),
        new ConfigurationManagerAttributes { Order = 8990 }));
    // The Order values step down from 9000 within the Beam group. A configuration manager listing
    // sorts by Order, so these numbers, not the call order, decide where each entry appears.
    BeamHPThresholdMessage = cfg.Bind("Yagluth", "(Beam) HPThresholdMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.HPThresholdMessage"), null,
        new ConfigurationManagerAttributes { Order = 8985 }));
    BeamAttackAnim = cfg.Bind("Yagluth", "(Beam) AttackAnim", "beam",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.AttackAnim"), null,
        new ConfigurationManagerAttributes { Order = 8980 }));
    // Range 0 to 10 with default 2.
    BeamHeight = cfg.Bind("Yagluth", "(Beam) Height", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.Height"), new AcceptableValueRange<float>(0f, 10f),
        new ConfigurationManagerAttributes { Order = 8970 }));
    BeamWobbleAngle = cfg.Bind("Yagluth", "(Beam) WobbleAngle", 5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.WobbleAngle"), new AcceptableValueRange<float>(0f, 45f),
        new ConfigurationManagerAttributes { Order = 8940 }));
    BeamWobblePeriod = cfg.Bind("Yagluth", "(Beam) WobblePeriod", 0.75f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.WobblePeriod"), new AcceptableValueRange<float>(0.2f, 3f),
        new ConfigurationManagerAttributes { Order = 8930 }));
    // A value of 400 in the file loads as 360, the top of the range.
    BeamTrackingRotSpeed = cfg.Bind("Yagluth", "(Beam) TrackingRotSpeed", 360f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.TrackingRotSpeed"), new AcceptableValueRange<float>(5f, 360f),
        new ConfigurationManagerAttributes { Order = 8920 }));
    // The Order drops from 8920 to 8895 here; only the relative size of the numbers affects the
    // listing.
    BeamFireRateMultiplier = cfg.Bind("Yagluth", "(Beam) FireRateMultiplier", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.FireRateMultiplier"), new AcceptableValueRange<float>(0.5f, 4f),
        new ConfigurationManagerAttributes { Order = 8895 }));
    BeamDamageFire = cfg.Bind("Yagluth", "(Beam) DamageFire", 8f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.DamageFire"), new AcceptableValueRange<float>(0f, 500f),
        new ConfigurationManagerAttributes { Order = 8890 }));
    BeamDamageBlunt = cfg.Bind("Yagluth", "(Beam) DamageBlunt", 5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.DamageBlunt"), new AcceptableValueRange<float>(0f, 500f),
        new ConfigurationManagerAttributes { Order = 8880 }));
    BeamPushForce = cfg.Bind("Yagluth", "(Beam) PushForce", 15f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.PushForce"), new AcceptableValueRange<float>(0f, 200f),
        new ConfigurationManagerAttributes { Order = 8870 }));
    // Its Order of 8860 is passed again as the first number to the divider below.
    BeamStaggerMult = cfg.Bind("Yagluth", "(Beam) StaggerMult", 0.3f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Beam.StaggerMult"), new AcceptableValueRange<float>(0f, 5f),
        new ConfigurationManagerAttributes { Order = 8860 }));

    // 8860 matches BeamStaggerMult above and 8000 matches CurseEnabled below. The same pairing
    // holds for every divider call in Bind.
    ConfigSectionDivider.Insert(cfg, "Yagluth", "(Divider) 1", 8860, 8000);

    // ---------- Curse ----------
    CurseEnabled = cfg.Bind("Yagluth", "(Curse) Enabled", true,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.Enabled"), null,
        new ConfigurationManagerAttributes { Order = 8000 }));
    // Same 1 to 100 range as BeamHPThreshold, with default 80.
    CurseHPThreshold = cfg.Bind("Yagluth", "(Curse) HPThreshold", 80f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HPThreshold"), new AcceptableValueRange<float>(1f, 100f),
        new ConfigurationManagerAttributes { Order = 7990 }));
    CurseHPThresholdMessage = cfg.Bind("Yagluth", "(Curse) HPThresholdMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HPThresholdMessage"), null,
        new ConfigurationManagerAttributes { Order = 7985 }));
    CurseAttackAnim = cfg.Bind("Yagluth", "(Curse) AttackAnim", "nova",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.AttackAnim"), null,
        new ConfigurationManagerAttributes { Order = 7980 }));
    // At its default of 0, the value is already at its lower bound, so it cannot be lowered.
    CurseRingSpawnDelay = cfg.Bind("Yagluth", "(Curse) RingSpawnDelay", 0f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingSpawnDelay"), new AcceptableValueRange<float>(0f, 3f),
        new ConfigurationManagerAttributes { Order = 7975 }));
    // The first Order in this group below 7975 is 7972, which places it just above RingRadius at
    // 7970.
    CurseRingStartRadius = cfg.Bind("Yagluth", "(Curse) RingStartRadius", 13.5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingStartRadius"), new AcceptableValueRange<float>(0f, 50f),
        new ConfigurationManagerAttributes { Order = 7972 }));
    CurseRingRadius = cfg.Bind("Yagluth", "(Curse) RingRadius", 100f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingRadius"), new AcceptableValueRange<float>(5f, 100f),
        new ConfigurationManagerAttributes { Order = 7970 }));
    CurseRingExpandDuration = cfg.Bind("Yagluth", "(Curse) RingExpandDuration", 3f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.RingExpandDuration"), new AcceptableValueRange<float>(0.3f, 8f),
        new ConfigurationManagerAttributes { Order = 7960 }));
    // A stored 100 loads as 99 and a stored 0 loads as 1.
    CurseHpSnapPercent = cfg.Bind("Yagluth", "(Curse) HpSnapPercent", 30f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.HpSnapPercent"), new AcceptableValueRange<float>(1f, 99f),
        new ConfigurationManagerAttributes { Order = 7950 }));
    CurseDuration = cfg.Bind("Yagluth", "(Curse) Duration", 8f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.Duration"), new AcceptableValueRange<float>(1f, 60f),
        new ConfigurationManagerAttributes { Order = 7940 }));
    CurseJumpAvoidHeight = cfg.Bind("Yagluth", "(Curse) JumpAvoidHeight", 1f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.JumpAvoidHeight"), new AcceptableValueRange<float>(0f, 20f),
        new ConfigurationManagerAttributes { Order = 7930 }));
    CurseBonusDamage = cfg.Bind("Yagluth", "(Curse) BonusDamage", 0f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.BonusDamage"), new AcceptableValueRange<float>(0f, 500f),
        new ConfigurationManagerAttributes { Order = 7920 }));
    // No acceptable-value list, so the tint text is stored exactly as entered.
    CurseIconTint = cfg.Bind("Yagluth", "(Curse) IconTint", "#3A2030",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Curse.IconTint"), null,
        new ConfigurationManagerAttributes { Order = 7910 }));

    // 7910 matches CurseIconTint and 7000 matches MeteorEnabled.
    ConfigSectionDivider.Insert(cfg, "Yagluth", "(Divider) 2", 7910, 7000);

    // ---------- Meteor ----------
    MeteorEnabled = cfg.Bind("Yagluth", "(Meteor) Enabled", true,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.Enabled"), null,
        new ConfigurationManagerAttributes { Order = 7000 }));
    // Bound before the name filter even though the property declarations list the filter first.
    MeteorHPThreshold = cfg.Bind("Yagluth", "(Meteor) HPThreshold", 20f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.HPThreshold"), new AcceptableValueRange<float>(1f, 100f),
        new ConfigurationManagerAttributes { Order = 6995 }));
    MeteorHPThresholdMessage = cfg.Bind("Yagluth", "(Meteor) HPThresholdMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.HPThresholdMessage"), null,
        new ConfigurationManagerAttributes { Order = 6992 }));
    // Order 6985 sits between the threshold message (6992) and CountMultiplier (6970).
    MeteorProjectileNameFilter = cfg.Bind("Yagluth", "(Meteor) ProjectileNameFilter", "spawn_meteors",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.ProjectileNameFilter"), null,
        new ConfigurationManagerAttributes { Order = 6985 }));
    MeteorCountMultiplier = cfg.Bind("Yagluth", "(Meteor) CountMultiplier", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.CountMultiplier"), new AcceptableValueRange<float>(1f, 3f),
        new ConfigurationManagerAttributes { Order = 6970 }));
    // Range 1 to 3 with default 2, the same as CountMultiplier.
    MeteorFallSpeedMultiplier = cfg.Bind("Yagluth", "(Meteor) FallSpeedMultiplier", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Meteor.FallSpeedMultiplier"), new AcceptableValueRange<float>(1f, 3f),
        new ConfigurationManagerAttributes { Order = 6960 }));

    // 6960 matches the fall-speed entry and 6900 matches ForcedPatternEnabled.
    ConfigSectionDivider.Insert(cfg, "Yagluth", "(Divider) 3", 6960, 6900);

    // ---------- Forced Pattern ----------
    ForcedPatternEnabled = cfg.Bind("Yagluth", "(Forced Pattern) Enabled", true,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.Enabled"), null,
        new ConfigurationManagerAttributes { Order = 6900 }));
    // Range 1 to 99 with default 5; a stored 100 loads as 99.
    ForcedPatternHPThreshold = cfg.Bind("Yagluth", "(Forced Pattern) HPThreshold", 5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.HPThreshold"), new AcceptableValueRange<float>(1f, 99f),
        new ConfigurationManagerAttributes { Order = 6890 }));
    ForcedPatternHPThresholdMessage = cfg.Bind("Yagluth", "(Forced Pattern) HPThresholdMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.HPThresholdMessage"), null,
        new ConfigurationManagerAttributes { Order = 6880 }));
    // Both message entries in this group default to empty text.
    ForcedPatternMessage = cfg.Bind("Yagluth", "(Forced Pattern) Message", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.ForcedPattern.Message"), null,
        new ConfigurationManagerAttributes { Order = 6870 }));

    // 6870 matches the Forced Pattern message and 6850 matches HeadPatternEnabled.
    ConfigSectionDivider.Insert(cfg, "Yagluth", "(Divider) 4", 6870, 6850);

    // ---------- Head Pattern ----------
    HeadPatternEnabled = cfg.Bind("Yagluth", "(Head Pattern) Enabled", true,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.Enabled"), null,
        new ConfigurationManagerAttributes { Order = 6850 }));
    // The Order jumps from 6850 to 6820, so entries can be added in between without renumbering
    // the rest.
    HeadModelScale = cfg.Bind("Yagluth", "(Head Pattern) ModelScale", 0.7f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ModelScale"), new AcceptableValueRange<float>(0.2f, 10f),
        new ConfigurationManagerAttributes { Order = 6820 }));
    HeadModelYOffset = cfg.Bind("Yagluth", "(Head Pattern) ModelYOffset", 0f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ModelYOffset"), new AcceptableValueRange<float>(-5f, 5f),
        new ConfigurationManagerAttributes { Order = 6815 }));
    // Bound third in the group, but its Order of 6817 lists it second, above ModelYOffset.
    HeadHitboxScale = cfg.Bind("Yagluth", "(Head Pattern) HitboxScale", 0.5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.HitboxScale"), new AcceptableValueRange<float>(0.1f, 1.5f),
        new ConfigurationManagerAttributes { Order = 6817 }));
    HeadMaxHealthRatio = cfg.Bind("Yagluth", "(Head Pattern) MaxHealthRatio", 0.5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.MaxHealthRatio"), new AcceptableValueRange<float>(0.05f, 1f),
        new ConfigurationManagerAttributes { Order = 6770 }));
    // Unlike the float entries, a fractional value written in the file does not fit this integer
    // entry.
    HeadBeamProjectileCount = cfg.Bind("Yagluth", "(Head Pattern) BeamProjectileCount", 1,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamProjectileCount"), new AcceptableValueRange<int>(1, 50),
        new ConfigurationManagerAttributes { Order = 6740 }));
    HeadBeamSpeedMultiplier = cfg.Bind("Yagluth", "(Head Pattern) BeamSpeedMultiplier", 0.7f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamSpeedMultiplier"), new AcceptableValueRange<float>(0.05f, 2f),
        new ConfigurationManagerAttributes { Order = 6730 }));
    HeadBeamDamageMultiplier = cfg.Bind("Yagluth", "(Head Pattern) BeamDamageMultiplier", 1f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamDamageMultiplier"), new AcceptableValueRange<float>(0.05f, 3f),
        new ConfigurationManagerAttributes { Order = 6720 }));
    HeadBeamAttackInterval = cfg.Bind("Yagluth", "(Head Pattern) BeamAttackInterval", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamAttackInterval"), new AcceptableValueRange<float>(0.5f, 30f),
        new ConfigurationManagerAttributes { Order = 6690 }));
    // Order 6680 comes before BeamBurstInterval (6675), matching the call order here rather than
    // the order of the property declarations.
    HeadInvulnMessage = cfg.Bind("Yagluth", "(Head Pattern) InvulnMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.InvulnMessage"), null,
        new ConfigurationManagerAttributes { Order = 6680 }));
    HeadBeamBurstInterval = cfg.Bind("Yagluth", "(Head Pattern) BeamBurstInterval", 0.12f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.BeamBurstInterval"), new AcceptableValueRange<float>(0.02f, 2f),
        new ConfigurationManagerAttributes { Order = 6675 }));
    HeadWrongMessage = cfg.Bind("Yagluth", "(Head Pattern) WrongMessage", "",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongMessage"), null,
        new ConfigurationManagerAttributes { Order = 6660 }));
    HeadHealVFXScale = cfg.Bind("Yagluth", "(Head Pattern) HealVFXScale", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.HealVFXScale"), new AcceptableValueRange<float>(0.5f, 10f),
        new ConfigurationManagerAttributes { Order = 6655 }));
    HeadColorBrightness = cfg.Bind("Yagluth", "(Head Pattern) ColorBrightness", 0.5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.ColorBrightness"), new AcceptableValueRange<float>(0f, 1f),
        new ConfigurationManagerAttributes { Order = 6650 }));
    HeadWrongEnervateDuration = cfg.Bind("Yagluth", "(Head Pattern) WrongEnervateDuration", 5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongEnervateDuration"), new AcceptableValueRange<float>(1f, 60f),
        new ConfigurationManagerAttributes { Order = 6640 }));
    // Default 50 equals the upper bound, so the default cannot be raised through this entry.
    HeadWrongBossHealPercent = cfg.Bind("Yagluth", "(Head Pattern) WrongBossHealPercent", 50f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.WrongBossHealPercent"), new AcceptableValueRange<float>(0f, 50f),
        new ConfigurationManagerAttributes { Order = 6630 }));
    // Non-empty default text given inline, while the description comes from
    // LocalizationManager.Desc.
    HeadCorrectMessage = cfg.Bind("Yagluth", "(Head Pattern) CorrectMessage", "야글루스가 10초 간 무력화 되었습니다",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.CorrectMessage"), null,
        new ConfigurationManagerAttributes { Order = 6620 }));
    HeadCorrectNoStunMessage = cfg.Bind("Yagluth", "(Head Pattern) CorrectNoStunMessage", "야글루스의 무적이 해제되었습니다",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.CorrectNoStunMessage"), null,
        new ConfigurationManagerAttributes { Order = 6615 }));
    HeadStunDuration = cfg.Bind("Yagluth", "(Head Pattern) StunDuration", 10f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunDuration"), new AcceptableValueRange<float>(1f, 60f),
        new ConfigurationManagerAttributes { Order = 6610 }));
    // Order 6605, followed by 6604 and 6603 for the next two entries, keeps the three StunVFX
    // entries adjacent.
    HeadStunVFX = cfg.Bind("Yagluth", "(Head Pattern) StunVFX", "fx_chainlightning_hit",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFX"), null,
        new ConfigurationManagerAttributes { Order = 6605 }));
    HeadStunVFXInterval = cfg.Bind("Yagluth", "(Head Pattern) StunVFXInterval", 0.25f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFXInterval"), new AcceptableValueRange<float>(0.05f, 5f),
        new ConfigurationManagerAttributes { Order = 6604 }));
    HeadStunVFXScale = cfg.Bind("Yagluth", "(Head Pattern) StunVFXScale", 2f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.StunVFXScale"), new AcceptableValueRange<float>(0.5f, 10f),
        new ConfigurationManagerAttributes { Order = 6603 }));
    // Range 5 to 1800; a stored 2 loads as 5.
    HeadTimeLimit = cfg.Bind("Yagluth", "(Head Pattern) TimeLimit", 300f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimeLimit"), new AcceptableValueRange<float>(5f, 1800f),
        new ConfigurationManagerAttributes { Order = 6595 }));
    HeadTimeoutMessage = cfg.Bind("Yagluth", "(Head Pattern) TimeoutMessage", "제한시간 초과! 야글루스가 힘을 되찾았습니다",
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimeoutMessage"), null,
        new ConfigurationManagerAttributes { Order = 6590 }));
    // Its Order of 6585 is passed as the first number to the last divider.
    HeadTimerScale = cfg.Bind("Yagluth", "(Head Pattern) TimerScale", 0.5f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.HeadPattern.TimerScale"), new AcceptableValueRange<float>(0.1f, 3f),
        new ConfigurationManagerAttributes { Order = 6585 }));

    // 6585 matches TimerScale above, and 6575 equals the Order given to EnervateVFXScale below.
    ConfigSectionDivider.Insert(cfg, "Yagluth", "(Divider) 5", 6585, 6575);

    // ---------- Enervate VFX ----------
    EnervateVFXScale = cfg.Bind("Yagluth", "(Enervate) VFXScale", 3f,
      new ConfigDescription(LocalizationManager.Desc("Yagluth.Enervate.VFXScale"), new AcceptableValueRange<float>(0.5f, 10f),
        new ConfigurationManagerAttributes { Order = 6575 }));
  }
}
