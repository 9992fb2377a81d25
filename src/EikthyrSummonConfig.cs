/*
 * Declares the tunable settings for the Eikthyr boss changes and registers each of them with a
 * BepInEx ConfigFile, all in the single section "Eikthyr". Every public property stays null until
 * Bind runs. After that it holds the live ConfigEntry that other code reads, and the private
 * setters keep assignment inside this class. Bind walks the groups in display order: horn attack
 * and glow, lightning, transform, summon, special summon, then phase message. Each entry gets a
 * falling ConfigurationManager Order, and a ConfigSectionDivider call sits between groups.
 * Description text comes from LocalizationManager.Desc by a dotted key rather than being written
 * inline.
 */
using BepInEx.Configuration;

namespace bossadd
{
    /// <summary>
    /// Static holder for the entries, so there is one set per process and anything reading a
    /// property before Bind has been called gets null, not a default value.
    /// </summary>
    public static class EikthyrSummonConfig
    {
        // ══════════════════════════════════════════
        //                   召唤

        public static ConfigEntry<bool> Enabled { get; private set; }

        /// <summary>
        /// Stored and shown by the enum member name, with SummonTriggerMode.Both as the bound
        /// default; the enum itself is declared outside this class.
        /// </summary>
        public static ConfigEntry<SummonTriggerMode> TriggerMode { get; private set; }
        /// <summary>
        /// Whole-number count bound to the range 1 to 100 with default 10, so zero can never reach
        /// its readers.
        /// </summary>
        public static ConfigEntry<int> HealthStepCount { get; private set; }
        /// <summary>
        /// Bound to the range 1 to 3600 with default 30; the lower bound keeps the value above
        /// zero.
        /// </summary>
        public static ConfigEntry<float> TimerInterval { get; private set; }

        /// <summary>
        /// Prefab name kept as free text with no acceptable-value list, so any string is accepted
        /// here and is not checked against existing prefabs in this class.
        /// </summary>
        public static ConfigEntry<string> SummonPrefab { get; private set; }
        public static ConfigEntry<int> SummonCount { get; private set; }
        public static ConfigEntry<int> SummonLevel { get; private set; }
        /// <summary>
        /// Range 1 to 200 with default 20, separate from SummonCount (1 to 50, default 4).
        /// </summary>
        public static ConfigEntry<int> MaxTotalSummons { get; private set; }
        /// <summary>
        /// Plain on/off flag, off by default; nothing in this class acts on it.
        /// </summary>
        public static ConfigEntry<bool> UseCLLC { get; private set; }

        /// <summary>
        /// Range 2 to 30 with default 8.
        /// </summary>
        public static ConfigEntry<float> SpawnRadius { get; private set; }

        /// <summary>每个召唤个体的生出延迟（秒）。</summary>
        public static ConfigEntry<float> SpawnDelay { get; private set; }

        // ══════════════════════════════════════════
        //           ★ 特殊召唤（Special）

        /// <summary>总开关。</summary>
        public static ConfigEntry<bool> SpecialSummonEnabled { get; private set; }

        /// <summary>HP 百分比阈值。</summary>
        public static ConfigEntry<float> SpecialSummonHealthThreshold { get; private set; }

        /// <summary>HP 达阈值时发的提醒文字。</summary>
        public static ConfigEntry<string> SpecialSummonHPThresholdMessage { get; private set; }

        /// <summary>特殊召唤物 prefab 名（默认 Boar）——独立于普通召唤。</summary>
        public static ConfigEntry<string> SpecialSummonPrefab { get; private set; }

        /// <summary>特殊召唤物数量。</summary>
        public static ConfigEntry<int> SpecialSummonCount { get; private set; }

        /// <summary>特殊召唤物等级。</summary>
        public static ConfigEntry<int> SpecialSummonLevel { get; private set; }

        /// <summary>VFX 生成尺寸倍数。</summary>
        public static ConfigEntry<float> SpecialSummonVfxScale { get; private set; }

        // ══════════════════════════════════════════
        //                   角 光

        public static ConfigEntry<bool> HornGlowEnabled { get; private set; }
        /// <summary>
        /// Colour kept as text with default "#F0FFFF" and no acceptable-value constraint, so a
        /// malformed entry is stored exactly as typed and whatever reads it has to cope with that.
        /// </summary>
        public static ConfigEntry<string> HornGlowColor { get; private set; }
        /// <summary>
        /// Range 0.5 to 10 with default 3.
        /// </summary>
        public static ConfigEntry<float> HornGlowIntensity { get; private set; }

        // ══════════════════════════════════════════
        //                  雷电

        public static ConfigEntry<bool> BodyLightningEnabled { get; private set; }
        /// <summary>
        /// Range 0.1 to 5 with default 1.35.
        /// </summary>
        public static ConfigEntry<float> BodyLightningScale { get; private set; }
        /// <summary>
        /// Range 0.5 to 5 with default 1.3.
        /// </summary>
        public static ConfigEntry<float> BodyLightningSpread { get; private set; }

        /// <summary>
        /// Bound under the key "(Lightning) Enabled", not a "Phase2" key, so a search of the config
        /// file by property name will not find it.
        /// </summary>
        public static ConfigEntry<bool> Phase2Enabled { get; private set; }
        /// <summary>
        /// Percentage bound to 1 to 99 with default 50. Unlike the horn attack threshold, which
        /// allows up to 100, this one cannot be set to 100.
        /// </summary>
        public static ConfigEntry<float> Phase2HealthThreshold { get; private set; }

        /// <summary>HP 达阈值时发的提醒文字。</summary>
        public static ConfigEntry<string> Phase2HPThresholdMessage { get; private set; }

        /// <summary>
        /// Animation name kept as free text, default "stomp"; no list of valid names is enforced
        /// here.
        /// </summary>
        public static ConfigEntry<string> StompAnimName { get; private set; }

        /// <summary>
        /// Range 0 to 100 with default 100, so at the default the value sits at the top of its
        /// range.
        /// </summary>
        public static ConfigEntry<float> LightningProcChance { get; private set; }
        /// <summary>
        /// Whole number from 1 to 20, default 1.
        /// </summary>
        public static ConfigEntry<int> LightningCount { get; private set; }
        /// <summary>
        /// The four damage parts below share the range 0 to 1000. At the defaults only pierce (10)
        /// and lightning (20) are non-zero.
        /// </summary>
        public static ConfigEntry<float> LightningDamageBlunt { get; private set; }
        public static ConfigEntry<float> LightningDamageSlash { get; private set; }
        public static ConfigEntry<float> LightningDamagePierce { get; private set; }
        public static ConfigEntry<float> LightningDamageLightning { get; private set; }
        /// <summary>
        /// Range 0 to 200 with default 30, wider than the horn attack forces, which stop at 100.
        /// </summary>
        public static ConfigEntry<float> LightningPushForce { get; private set; }

        /// <summary>雷电开始前的延迟（秒）。</summary>
        public static ConfigEntry<float> LightningStartDelay { get; private set; }

        /// <summary>安全区域半径（米）。</summary>
        public static ConfigEntry<float> LightningSafeZoneRadius { get; private set; }

        /// <summary>
        /// The damage-over-time trio: duration 0 to 30 with default 4, and min and max damage each
        /// 0 to 100 with defaults 1 and 2.
        /// </summary>
        public static ConfigEntry<float> LightningDotDuration { get; private set; }
        /// <summary>
        /// The min and max damage entries are bound independently, and no check in this class keeps
        /// the minimum at or below the maximum.
        /// </summary>
        public static ConfigEntry<float> LightningDotMinDamage { get; private set; }
        public static ConfigEntry<float> LightningDotMaxDamage { get; private set; }

        // ══════════════════════════════════════════
        //               角 举 攻 击

        public static ConfigEntry<bool> HornLaunchEnabled { get; private set; }
        /// <summary>
        /// Percentage from 1 to 100, default 70; keyed as "(Horn Attack) HPThreshold".
        /// </summary>
        public static ConfigEntry<float> HornLaunchHealthThreshold { get; private set; }
        /// <summary>
        /// Free-text animation name, default "attack1".
        /// </summary>
        public static ConfigEntry<string> HornLaunchAnimName { get; private set; }
        /// <summary>
        /// Horizontal and vertical forces share the range 0 to 100, with defaults 2 and 20.
        /// </summary>
        public static ConfigEntry<float> HornLaunchHorizontalForce { get; private set; }
        public static ConfigEntry<float> HornLaunchVerticalForce { get; private set; }
        /// <summary>
        /// Range 0 to 100 with default 100.
        /// </summary>
        public static ConfigEntry<float> HornLaunchProcChance { get; private set; }
        /// <summary>
        /// On by default; bound under "(Horn Attack) AffectsBlocking".
        /// </summary>
        public static ConfigEntry<bool> HornLaunchAffectsBlocking { get; private set; }

        /// <summary>HP 达阈值时发的提醒文字。</summary>
        public static ConfigEntry<string> HornLaunchHPThresholdMessage { get; private set; }

        // ══════════════════════════════════════════
        //                    形 态 转 化

        public static ConfigEntry<bool> TransformEnabled { get; private set; }
        /// <summary>
        /// Range 0.3 to 5 with default 1, so at the default the factor is neutral.
        /// </summary>
        public static ConfigEntry<float> TransformScale { get; private set; }

        // ══════════════════════════════════════════
        //                    文 本 提 示

        public static ConfigEntry<string> PhaseMessage { get; private set; }
        /// <summary>
        /// Percentage from 1 to 100, default 50, paired with PhaseMessage, whose default is empty.
        /// </summary>
        public static ConfigEntry<float> PhaseMessageHP { get; private set; }

        /// <summary>
        /// Has to run once with the plugin's ConfigFile before any property is read. Each Bind call
        /// creates the entry or loads the user's saved value for that section and key. So renaming
        /// a key string here leaves the old saved value unread and brings back the default. The
        /// Order values fall from 9000 to 5990, and because ConfigurationManager lists higher Order
        /// first, the call order here matches the on-screen order.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // The Horn Attack block is bound first and takes the highest Order values, 9000 down
            // to 8932.
            HornLaunchEnabled = cfg.Bind("Eikthyr",
                "(Horn Attack) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.Enabled"), null, new ConfigurationManagerAttributes { Order = 9000 }));

            // AcceptableValueRange makes BepInEx clamp out-of-range values into 1 to 100, so a
            // saved 150 is read back as 100.
            HornLaunchHealthThreshold = cfg.Bind("Eikthyr",
                "(Horn Attack) HPThreshold",
                70f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.HPThreshold"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 8990 }));

            // Order 8985 places this message between the threshold (8990) and the animation name
            // (8980).
            HornLaunchHPThresholdMessage = cfg.Bind("Eikthyr",
                "(Horn Attack) HPThresholdMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 8985 }));

            HornLaunchAnimName = cfg.Bind("Eikthyr",
                "(Horn Attack) Anim",
                "attack1",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.Anim"), null, new ConfigurationManagerAttributes { Order = 8980 }));

            HornLaunchHorizontalForce = cfg.Bind("Eikthyr",
                "(Horn Attack) HorizontalForce",
                2f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.HorizontalForce"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 8970 }));

            HornLaunchVerticalForce = cfg.Bind("Eikthyr",
                "(Horn Attack) VerticalForce",
                20f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.VerticalForce"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 8960 }));

            HornLaunchProcChance = cfg.Bind("Eikthyr",
                "(Horn Attack) ProcChance",
                100f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.ProcChance"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 8950 }));

            HornLaunchAffectsBlocking = cfg.Bind("Eikthyr",
                "(Horn Attack) AffectsBlocking",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.AffectsBlocking"), null, new ConfigurationManagerAttributes { Order = 8940 }));

            // The glow entries are declared in their own property group but bound here under
            // "(Horn Attack)" keys and HornAttack description keys. That puts them in the horn
            // block at Orders 8935 to 8932.
            HornGlowEnabled = cfg.Bind("Eikthyr",
                "(Horn Attack) GlowEnabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.GlowEnabled"), null, new ConfigurationManagerAttributes { Order = 8935 }));

            // Passing null as the acceptable-value argument leaves this text entry unconstrained.
            HornGlowColor = cfg.Bind("Eikthyr",
                "(Horn Attack) GlowColor",
                "#F0FFFF",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.GlowColor"), null, new ConfigurationManagerAttributes { Order = 8933 }));

            // This entry's Order, 8932, is reused as the first number of the following divider
            // call.
            HornGlowIntensity = cfg.Bind("Eikthyr",
                "(Horn Attack) GlowIntensity",
                3f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.HornAttack.GlowIntensity"), new AcceptableValueRange<float>(0.5f, 10f), new ConfigurationManagerAttributes { Order = 8932 }));

            // Both numbers match neighbouring Orders: 8932 is the glow intensity entry just bound
            // and 8000 is the first lightning entry. The same pattern repeats for every divider
            // below.
            ConfigSectionDivider.Insert(cfg, "Eikthyr", "(Divider) 1", 8932, 8000);

            // The lightning block runs from Order 8000 down to 7870. Its properties are named
            // Phase2, BodyLightning, StompAnim and Lightning*, but all of them share the
            // "(Lightning)" key prefix.
            Phase2Enabled = cfg.Bind("Eikthyr",
                "(Lightning) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.Enabled"), null, new ConfigurationManagerAttributes { Order = 8000 }));

            // Clamped into 1 to 99; a saved 100 is read back as 99.
            Phase2HealthThreshold = cfg.Bind("Eikthyr",
                "(Lightning) HPThreshold",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.HPThreshold"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 7990 }));

            // Default is an empty string, and no constraint is attached.
            Phase2HPThresholdMessage = cfg.Bind("Eikthyr",
                "(Lightning) HPThresholdMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.HPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 7985 }));

            BodyLightningEnabled = cfg.Bind("Eikthyr",
                "(Lightning) BodyLightningEnabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.BodyLightningEnabled"), null, new ConfigurationManagerAttributes { Order = 7983 }));

            BodyLightningScale = cfg.Bind("Eikthyr",
                "(Lightning) BodyLightningScale",
                1.35f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.BodyLightningScale"), new AcceptableValueRange<float>(0.1f, 5f), new ConfigurationManagerAttributes { Order = 7981 }));

            BodyLightningSpread = cfg.Bind("Eikthyr",
                "(Lightning) BodyLightningSpread",
                1.3f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.BodyLightningSpread"), new AcceptableValueRange<float>(0.5f, 5f), new ConfigurationManagerAttributes { Order = 7980 }));

            // Sits at Order 7979, after the body lightning entries (7983 to 7980) and before the
            // proc chance (7970).
            StompAnimName = cfg.Bind("Eikthyr",
                "(Lightning) StompAnim",
                "stomp",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.StompAnim"), null, new ConfigurationManagerAttributes { Order = 7979 }));

            // Clamped to 0 to 100.
            LightningProcChance = cfg.Bind("Eikthyr",
                "(Lightning) ProcChance",
                100f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.ProcChance"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 7970 }));

            // The only integer range in the lightning block, 1 to 20, so a saved 0 is read back as
            // 1.
            LightningCount = cfg.Bind("Eikthyr",
                "(Lightning) Count",
                1,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.Count"), new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Order = 7960 }));

            LightningDamageBlunt = cfg.Bind("Eikthyr",
                "(Lightning) DamageBlunt",
                0f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageBlunt"), new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { Order = 7950 }));

            LightningDamageSlash = cfg.Bind("Eikthyr",
                "(Lightning) DamageSlash",
                0f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageSlash"), new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { Order = 7940 }));

            LightningDamagePierce = cfg.Bind("Eikthyr",
                "(Lightning) DamagePierce",
                10f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamagePierce"), new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { Order = 7930 }));

            LightningDamageLightning = cfg.Bind("Eikthyr",
                "(Lightning) DamageLightning",
                20f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DamageLightning"), new AcceptableValueRange<float>(0f, 1000f), new ConfigurationManagerAttributes { Order = 7920 }));

            LightningPushForce = cfg.Bind("Eikthyr",
                "(Lightning) PushForce",
                30f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.PushForce"), new AcceptableValueRange<float>(0f, 200f), new ConfigurationManagerAttributes { Order = 7915 }));

            LightningStartDelay = cfg.Bind("Eikthyr",
                "(Lightning) StartDelay",
                0.8f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.StartDelay"), new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 7910 }));

            // Clamped to 0 to 49 with default 10.
            LightningSafeZoneRadius = cfg.Bind("Eikthyr",
                "(Lightning) SafeZoneRadius",
                10f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.SafeZoneRadius"), new AcceptableValueRange<float>(0f, 49f), new ConfigurationManagerAttributes { Order = 7900 }));

            // Clamped to 0 to 30, so a zero duration is allowed.
            LightningDotDuration = cfg.Bind("Eikthyr",
                "(Lightning) DotDuration",
                4f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotDuration"), new AcceptableValueRange<float>(0f, 30f), new ConfigurationManagerAttributes { Order = 7890 }));

            LightningDotMinDamage = cfg.Bind("Eikthyr",
                "(Lightning) DotMinDamage",
                1f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotMinDamage"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 7880 }));

            LightningDotMaxDamage = cfg.Bind("Eikthyr",
                "(Lightning) DotMaxDamage",
                2f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Lightning.DotMaxDamage"), new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { Order = 7870 }));

            // Links the last lightning Order, 7870, to the first transform Order, 7860.
            ConfigSectionDivider.Insert(cfg, "Eikthyr", "(Divider) 2", 7870, 7860);

            TransformEnabled = cfg.Bind("Eikthyr",
                "(Transform) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Transform.Enabled"), null, new ConfigurationManagerAttributes { Order = 7860 }));

            TransformScale = cfg.Bind("Eikthyr",
                "(Transform) Scale",
                1f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Transform.Scale"), new AcceptableValueRange<float>(0.3f, 5f), new ConfigurationManagerAttributes { Order = 7850 }));

            // Links TransformScale's Order, 7850, to the summon block, which starts at 7000.
            ConfigSectionDivider.Insert(cfg, "Eikthyr", "(Divider) 2b", 7850, 7000);

            // The property is just Enabled, but its key is "(Summon) Enabled" and its description
            // key is "Eikthyr.Summon.Enabled".
            Enabled = cfg.Bind("Eikthyr",
                "(Summon) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Enabled"), null, new ConfigurationManagerAttributes { Order = 7000 }));

            // An enum default makes BepInEx treat the entry as a choice among the enum's members
            // rather than free text.
            TriggerMode = cfg.Bind("Eikthyr",
                "(Summon) TriggerMode",
                SummonTriggerMode.Both,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.TriggerMode"), null, new ConfigurationManagerAttributes { Order = 6990 }));

            // Clamped to 1 to 100.
            HealthStepCount = cfg.Bind("Eikthyr",
                "(Summon) HealthStepCount",
                10,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.HealthStepCount"), new AcceptableValueRange<int>(1, 100), new ConfigurationManagerAttributes { Order = 6980 }));

            // Clamped to 1 to 3600, so a saved 0 is read back as 1.
            TimerInterval = cfg.Bind("Eikthyr",
                "(Summon) TimerInterval",
                30f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.TimerInterval"), new AcceptableValueRange<float>(1f, 3600f), new ConfigurationManagerAttributes { Order = 6970 }));

            // Default "Neck", kept as text with no constraint.
            SummonPrefab = cfg.Bind("Eikthyr",
                "(Summon) Prefab",
                "Neck",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Prefab"), null, new ConfigurationManagerAttributes { Order = 6960 }));

            SummonCount = cfg.Bind("Eikthyr",
                "(Summon) Count",
                4,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Count"), new AcceptableValueRange<int>(1, 50), new ConfigurationManagerAttributes { Order = 6950 }));

            SummonLevel = cfg.Bind("Eikthyr",
                "(Summon) Level",
                2,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.Level"), new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { Order = 6940 }));

            // Clamped to 1 to 200.
            MaxTotalSummons = cfg.Bind("Eikthyr",
                "(Summon) MaxTotal",
                20,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.MaxTotal"), new AcceptableValueRange<int>(1, 200), new ConfigurationManagerAttributes { Order = 6930 }));

            // Off by default, at Order 6920.
            UseCLLC = cfg.Bind("Eikthyr",
                "(Summon) UseCLLC",
                false,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.UseCLLC"), null, new ConfigurationManagerAttributes { Order = 6920 }));

            SpawnRadius = cfg.Bind("Eikthyr",
                "(Summon) SpawnRadius",
                8f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpawnRadius"), new AcceptableValueRange<float>(2f, 30f), new ConfigurationManagerAttributes { Order = 6910 }));

            // The default, -1, sits at the bottom of the accepted range of -1 to 10. Negative
            // delays are therefore valid stored values, and readers cannot assume the delay is
            // zero or more.
            SpawnDelay = cfg.Bind("Eikthyr",
                "(Summon) SpawnDelay",
                -1f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpawnDelay"), new AcceptableValueRange<float>(-1f, 10f), new ConfigurationManagerAttributes { Order = 6900 }));

            // Links SpawnDelay's Order, 6900, to the special summon block, which starts at 6800.
            ConfigSectionDivider.Insert(cfg, "Eikthyr", "(Divider) 3", 6900, 6800);

            // The special summon keys use the "(Special Summon)" prefix, but their description
            // keys stay under "Eikthyr.Summon.Special*".
            SpecialSummonEnabled = cfg.Bind("Eikthyr",
                "(Special Summon) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialEnabled"), null, new ConfigurationManagerAttributes { Order = 6800 }));

            // Clamped to 1 to 99 with default 50, the same range and default as the lightning HP
            // threshold.
            SpecialSummonHealthThreshold = cfg.Bind("Eikthyr",
                "(Special Summon) HPThreshold",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialHPThreshold"), new AcceptableValueRange<float>(1f, 99f), new ConfigurationManagerAttributes { Order = 6790 }));

            SpecialSummonHPThresholdMessage = cfg.Bind("Eikthyr",
                "(Special Summon) HPThresholdMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialHPThresholdMessage"), null, new ConfigurationManagerAttributes { Order = 6785 }));

            // Default "Boar", bound separately from the regular summon prefab entry, so the two
            // can hold different prefab names.
            SpecialSummonPrefab = cfg.Bind("Eikthyr",
                "(Special Summon) Prefab",
                "Boar",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialPrefab"), null, new ConfigurationManagerAttributes { Order = 6780 }));

            // Clamped to 1 to 10, a narrower range than the regular summon count's 1 to 50.
            SpecialSummonCount = cfg.Bind("Eikthyr",
                "(Special Summon) Count",
                3,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialCount"), new AcceptableValueRange<int>(1, 10), new ConfigurationManagerAttributes { Order = 6770 }));

            // Clamped to 1 to 5 with default 3; the regular summon level uses the same range with
            // default 2.
            SpecialSummonLevel = cfg.Bind("Eikthyr",
                "(Special Summon) Level",
                3,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialLevel"), new AcceptableValueRange<int>(1, 5), new ConfigurationManagerAttributes { Order = 6760 }));

            // The property is named VfxScale but the key is "SpawnVFXScale". It is clamped to 1 to
            // 10 with default 3.
            SpecialSummonVfxScale = cfg.Bind("Eikthyr",
                "(Special Summon) SpawnVFXScale",
                3f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Summon.SpecialSpawnVFXScale"), new AcceptableValueRange<float>(1f, 10f), new ConfigurationManagerAttributes { Order = 6750 }));

            // Links SpecialSummonVfxScale's Order, 6750, to the phase block, which starts at 6000.
            ConfigSectionDivider.Insert(cfg, "Eikthyr", "(Divider) 4", 6750, 6000);

            // The phase message entries take the lowest Orders, 6000 and 5990, so they are listed
            // last in the section.
            PhaseMessage = cfg.Bind("Eikthyr",
                "(Phase) Message",
                "",
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Phase.Message"), null, new ConfigurationManagerAttributes { Order = 6000 }));

            // Clamped to 1 to 100 with default 50.
            PhaseMessageHP = cfg.Bind("Eikthyr",
                "(Phase) MessageHP",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Eikthyr.Phase.MessageHP"), new AcceptableValueRange<float>(1f, 100f), new ConfigurationManagerAttributes { Order = 5990 }));
        }
    }
}
