/*
 * Defines the Bonemass section of the BepInEx config file and holds each setting as a static
 * ConfigEntry that other code reads through its Value. Bind creates every entry in one pass. Until
 * Bind runs, every property is null, so it must be called once with the plugin's ConfigFile before
 * any setting is read. Each entry gets a localized description, an optional BepInEx range or list
 * that limits its value, and a ConfigurationManagerAttributes Order. Orders fall steadily from
 * 9000 to 1990 in call order, so the configuration manager, which lists higher Order first, shows
 * the groups in the same order as Bind creates them. A divider entry sits between each pair of
 * groups up to the throw summon group.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace bossadd
{
    public static class BonemassConfig
    {
        /// <summary>
        /// Split summon group, bound first at Orders 9000 to 8985. SplitHealthThreshold is limited
        /// to 1–99, so a stored 0 loads as 1 and a stored 120 loads as 99.
        /// </summary>
        public static ConfigEntry<bool> SplitEnabled { get; private set; }
        public static ConfigEntry<float> SplitHealthThreshold { get; private set; }
        public static ConfigEntry<string> SplitHPThresholdMessage { get; private set; }

        /// <summary>
        /// Kill condition group. MiniInvulnerableEnabled is declared further down but is bound
        /// inside this group, so its place in the list comes from its Order and not from where the
        /// property is declared.
        /// </summary>
        public static ConfigEntry<bool> KillConditionEnabled { get; private set; }
        public static ConfigEntry<bool> KillOrderEnabled { get; private set; }
        public static ConfigEntry<float> WrongOrderHealPercent { get; private set; }
        public static ConfigEntry<float> MiniLeashDistance { get; private set; }
        public static ConfigEntry<string> MiniSaveMessage { get; private set; }
        public static ConfigEntry<string> MiniSaveVFX { get; private set; }
        public static ConfigEntry<float> MiniSaveVFXScale { get; private set; }

        /// <summary>
        /// Multipliers with different bounds. MiniHPMult and MiniAttackRangeMult can never exceed
        /// 1. MiniSpeedMult can never go below 1. The others can go either side of 1.
        /// </summary>
        public static ConfigEntry<float> MiniDamageMult { get; private set; }
        public static ConfigEntry<float> MiniHPMult { get; private set; }
        public static ConfigEntry<float> MiniSpeedMult { get; private set; }
        public static ConfigEntry<float> MiniAttackRangeMult { get; private set; }
        public static ConfigEntry<float> MiniAttackIntervalMult { get; private set; }
        public static ConfigEntry<float> MiniAnimationSpeedMult { get; private set; }

        /// <summary>
        /// Each resistance is stored as text, limited to the eight names in resistOptions rather
        /// than an enum, and each one defaults to Inherit.
        /// </summary>
        public static ConfigEntry<string> MiniResistBlunt { get; private set; }
        public static ConfigEntry<string> MiniResistSlash { get; private set; }
        public static ConfigEntry<string> MiniResistPierce { get; private set; }
        public static ConfigEntry<string> MiniResistFire { get; private set; }
        public static ConfigEntry<string> MiniResistFrost { get; private set; }
        public static ConfigEntry<string> MiniResistLightning { get; private set; }
        public static ConfigEntry<string> MiniResistPoison { get; private set; }
        public static ConfigEntry<string> MiniResistSpirit { get; private set; }

        /// <summary>
        /// Throw summon group. BonusSpawnCount is the only integer entry in the class and is
        /// limited to 1–10.
        /// </summary>
        public static ConfigEntry<bool> BonusSpawnEnabled { get; private set; }
        public static ConfigEntry<string> BonusSpawnPrefab { get; private set; }
        public static ConfigEntry<float> BonusSpawnChance { get; private set; }
        public static ConfigEntry<int> BonusSpawnCount { get; private set; }
        public static ConfigEntry<float> BonusSpawnHealthThreshold { get; private set; }
        public static ConfigEntry<string> BonusSpawnHPThresholdMessage { get; private set; }
        public static ConfigEntry<float> BonusSpawnMinDistanceFromBoss { get; private set; }

        /// <summary>
        /// Projectile group. Its speed, damage, radius, duration, force and offset values are plain
        /// floats, each held to its own range in Bind.
        /// </summary>
        public static ConfigEntry<float> ProjectileSpeedMult { get; private set; }
        public static ConfigEntry<float> ProjectileDamageBlunt { get; private set; }
        public static ConfigEntry<float> ProjectileHitRadius { get; private set; }
        public static ConfigEntry<float> ProjectileDamagePoison { get; private set; }
        public static ConfigEntry<bool> ProjectileStickyEnabled { get; private set; }
        public static ConfigEntry<string> ProjectileStickySourceEffect { get; private set; }
        public static ConfigEntry<string> ProjectileStickyDisplayName { get; private set; }
        public static ConfigEntry<float> ProjectileStickyDuration { get; private set; }
        public static ConfigEntry<float> ProjectilePushForceFallback { get; private set; }
        public static ConfigEntry<float> ProjectileSpawnOffsetDistance { get; private set; }
        public static ConfigEntry<float> ProjectileAimHeightOffset { get; private set; }

        /// <summary>
        /// MiniInvulnerableEnabled belongs to the kill condition group at Order 7970. PhaseMessage
        /// and PhaseMessageHP form the last group, at Orders 2000 and 1990.
        /// </summary>
        public static ConfigEntry<bool> MiniInvulnerableEnabled { get; private set; }
        public static ConfigEntry<string> PhaseMessage { get; private set; }
        public static ConfigEntry<float> PhaseMessageHP { get; private set; }

        /// <summary>
        /// Every call uses the section Bonemass and a key prefixed with its group in parentheses.
        /// Each description comes from LocalizationManager.Desc, keyed as Bonemass.Group.Setting.
        /// If the file already holds a key, BepInEx loads the stored value instead of the default
        /// and passes it through the entry's range or list. The statement order here matches the
        /// falling Order values, so a new entry needs an Order between those of its neighbours to
        /// land in the right place.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            SplitEnabled = cfg.Bind(
                "Bonemass",
                "(Split Summon) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.SplitSummon.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 9000 }));

            // Default 50, range 1–99. Unlike the 1–100 thresholds further down, a stored 100 is
            // pulled back to 99.
            SplitHealthThreshold = cfg.Bind(
                "Bonemass",
                "(Split Summon) HPThreshold",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.SplitSummon.HPThreshold"), new AcceptableValueRange<float>(1f, 99f),
                    new ConfigurationManagerAttributes { Order = 8990 }));

            SplitHPThresholdMessage = cfg.Bind(
                "Bonemass",
                "(Split Summon) HPThresholdMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.SplitSummon.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 8985 }));

            // The two numbers equal the Order of the entry just above (8985) and of the first
            // entry below (8000). Every later divider follows the same pairing: 7960/7000,
            // 6950/6000, 5930/5000 and 4905/4000. Changing a neighbour's Order without updating
            // its divider call would break that pairing.
            ConfigSectionDivider.Insert(cfg, "Bonemass", "(Divider) 1", 8985, 8000);

            KillConditionEnabled = cfg.Bind(
                "Bonemass",
                "(Kill Condition) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 8000 }));

            KillOrderEnabled = cfg.Bind(
                "Bonemass",
                "(Kill Condition) OrderEnabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.OrderEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 7990 }));

            // Range 0–50 with default 20, so a stored 75 loads as 50.
            WrongOrderHealPercent = cfg.Bind(
                "Bonemass",
                "(Kill Condition) WrongOrderHeal",
                20f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.WrongOrderHeal"), new AcceptableValueRange<float>(0f, 50f),
                    new ConfigurationManagerAttributes { Order = 7980 }));

            // Orders from here to MiniLeashDistance step by 2 or 3 instead of 10, fitting five
            // entries between 7980 and 7960.
            MiniSaveMessage = cfg.Bind(
                "Bonemass",
                "(Kill Condition) MiniSaveMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.MiniSaveMessage"), null,
                    new ConfigurationManagerAttributes { Order = 7975 }));

            // A plain prefab name with no list or range, so any text is accepted and kept.
            MiniSaveVFX = cfg.Bind(
                "Bonemass",
                "(Kill Condition) MiniSaveVFX",
                "vfx_BombBlob_explode_poison",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.MiniSaveVFX"), null,
                    new ConfigurationManagerAttributes { Order = 7973 }));

            // Range 0.5–10, default 2. A stored 0 loads as 0.5.
            MiniSaveVFXScale = cfg.Bind(
                "Bonemass",
                "(Kill Condition) MiniSaveVFXScale",
                2f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.MiniSaveVFXScale"), new AcceptableValueRange<float>(0.5f, 10f),
                    new ConfigurationManagerAttributes { Order = 7972 }));

            // Order 7970 places this entry after MiniSaveVFXScale (7972) and before
            // MiniLeashDistance (7960).
            MiniInvulnerableEnabled = cfg.Bind(
                "Bonemass",
                "(Kill Condition) MiniInvulnerable",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.MiniInvulnerable"), null,
                    new ConfigurationManagerAttributes { Order = 7970 }));

            // Range 10–200, default 50. A stored 5 loads as 10.
            MiniLeashDistance = cfg.Bind(
                "Bonemass",
                "(Kill Condition) MiniLeashDistance",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.KillCondition.MiniLeashDistance"), new AcceptableValueRange<float>(10f, 200f),
                    new ConfigurationManagerAttributes { Order = 7960 }));

            ConfigSectionDivider.Insert(cfg, "Bonemass", "(Divider) 2", 7960, 7000);

            // Orders restart at 7000 after divider 2 and drop by 10 for each stat down to 6950.
            MiniDamageMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) DamageMult",
                0.5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.DamageMult"), new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 7000 }));

            // Range 0.05–1, default 0.3. A stored 1.5 loads as 1, so this multiplier can only
            // scale down or stay equal.
            MiniHPMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) HPMult",
                0.3f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.HPMult"), new AcceptableValueRange<float>(0.05f, 1f),
                    new ConfigurationManagerAttributes { Order = 6990 }));

            // Minimum 1 and default 1.6, so a stored 0.8 loads as 1.
            MiniSpeedMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) SpeedMult",
                1.6f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.SpeedMult"), new AcceptableValueRange<float>(1f, 10f),
                    new ConfigurationManagerAttributes { Order = 6980 }));

            // Range 0.1–1, default 0.35.
            MiniAttackRangeMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) AttackRangeMult",
                0.35f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.AttackRangeMult"), new AcceptableValueRange<float>(0.1f, 1f),
                    new ConfigurationManagerAttributes { Order = 6970 }));

            // Default 1 sits inside the 0.3–3 range. Of these multipliers, only this one defaults
            // to a neutral value.
            MiniAttackIntervalMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) AttackIntervalMult",
                1f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.AttackIntervalMult"), new AcceptableValueRange<float>(0.3f, 3f),
                    new ConfigurationManagerAttributes { Order = 6960 }));

            // Range 0.5–3, default 1.6.
            MiniAnimationSpeedMult = cfg.Bind(
                "Bonemass",
                "(Mini Stat) AnimationSpeedMult",
                1.6f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniStat.AnimationSpeedMult"), new AcceptableValueRange<float>(0.5f, 3f),
                    new ConfigurationManagerAttributes { Order = 6950 }));

            ConfigSectionDivider.Insert(cfg, "Bonemass", "(Divider) 3", 6950, 6000);

            // One AcceptableValueList is shared by all eight resist entries. BepInEx replaces a
            // stored string that is not in the list with the list's first item, so Inherit must
            // stay first to remain the fallback. The match is exact, so a stored "inherit" in
            // lower case also falls back to Inherit.
            var resistOptions = new AcceptableValueList<string>(
                "Inherit",
                "Normal",
                "Resistant",
                "VeryResistant",
                "Weak",
                "VeryWeak",
                "Immune",
                "Ignore");

            // The resist entries use Orders 6000 down to 5930 in steps of 10. The divider after
            // Spirit starts from 5930.
            MiniResistBlunt = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Blunt",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Blunt"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 6000 }));

            MiniResistSlash = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Slash",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Slash"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5990 }));

            MiniResistPierce = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Pierce",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Pierce"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5980 }));

            MiniResistFire = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Fire",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Fire"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5970 }));

            MiniResistFrost = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Frost",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Frost"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5960 }));

            MiniResistLightning = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Lightning",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Lightning"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5950 }));

            MiniResistPoison = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Poison",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Poison"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5940 }));

            MiniResistSpirit = cfg.Bind(
                "Bonemass",
                "(Mini Resist) Spirit",
                "Inherit",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.MiniResist.Spirit"), resistOptions,
                    new ConfigurationManagerAttributes { Order = 5930 }));

            ConfigSectionDivider.Insert(cfg, "Bonemass", "(Divider) 4", 5930, 5000);

            // Default 5 equals the range maximum, so this value can only be lowered from its
            // default. A stored 8 loads as 5.
            ProjectileSpeedMult = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) SpeedMult",
                5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.SpeedMult"), new AcceptableValueRange<float>(0.5f, 5f),
                    new ConfigurationManagerAttributes { Order = 5000 }));

            // Damage range 0–200, default 20. The poison damage entry uses the same range.
            ProjectileDamageBlunt = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) DamageBlunt",
                20f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.DamageBlunt"), new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4990 }));

            // Range 0–3, default 2.
            ProjectileHitRadius = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) HitRadius",
                2f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.HitRadius"), new AcceptableValueRange<float>(0f, 3f),
                    new ConfigurationManagerAttributes { Order = 4980 }));

            // Range 0–200, default 30.
            ProjectileDamagePoison = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) DamagePoison",
                30f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.DamagePoison"), new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4970 }));

            // Only a toggle. The sticky source, name and duration entries are bound whatever its
            // value.
            ProjectileStickyEnabled = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) StickyEnabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyEnabled"), null,
                    new ConfigurationManagerAttributes { Order = 4960 }));

            // Free text with no list limiting it. The default names an effect by string.
            ProjectileStickySourceEffect = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) StickySourceEffect",
                "Tared",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickySourceEffect"), null,
                    new ConfigurationManagerAttributes { Order = 4950 }));

            // The default is a literal string rather than a LocalizationManager result, so the
            // stored text stays as typed whatever the language.
            ProjectileStickyDisplayName = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) StickyDisplayName",
                "오물투성이",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyDisplayName"), null,
                    new ConfigurationManagerAttributes { Order = 4940 }));

            // Range 0.5–30 seconds-style float, default 10. A stored 0 loads as 0.5.
            ProjectileStickyDuration = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) StickyDuration",
                10f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.StickyDuration"), new AcceptableValueRange<float>(0.5f, 30f),
                    new ConfigurationManagerAttributes { Order = 4930 }));

            // Range 0–200, default 25.
            ProjectilePushForceFallback = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) PushForceFallback",
                25f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.PushForceFallback"), new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes { Order = 4920 }));

            // Range 0–15, default 5.
            ProjectileSpawnOffsetDistance = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) SpawnOffsetDistance",
                5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.SpawnOffsetDistance"), new AcceptableValueRange<float>(0f, 15f),
                    new ConfigurationManagerAttributes { Order = 4910 }));

            // Order 4905 steps by 5 instead of 10, and divider 5 starts from this value. Range
            // 0–6, default 2.5.
            ProjectileAimHeightOffset = cfg.Bind(
                "Bonemass",
                "(Throw Projectile) AimHeightOffset",
                2.5f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowProjectile.AimHeightOffset"), new AcceptableValueRange<float>(0f, 6f),
                    new ConfigurationManagerAttributes { Order = 4905 }));

            ConfigSectionDivider.Insert(cfg, "Bonemass", "(Divider) 5", 4905, 4000);

            // Orders restart at 4000 after divider 5.
            BonusSpawnEnabled = cfg.Bind(
                "Bonemass",
                "(Throw Summon) Enabled",
                true,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 4000 }));

            // Range 1–100, default 80. Unlike SplitHealthThreshold, 100 is allowed here.
            BonusSpawnHealthThreshold = cfg.Bind(
                "Bonemass",
                "(Throw Summon) HPThreshold",
                80f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.HPThreshold"), new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 3995 }));

            BonusSpawnHPThresholdMessage = cfg.Bind(
                "Bonemass",
                "(Throw Summon) HPThresholdMessage",
                "",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 3990 }));

            // A plain prefab name string with no list, so any text is kept as entered.
            BonusSpawnPrefab = cfg.Bind(
                "Bonemass",
                "(Throw Summon) Prefab",
                "Draugr_Ranged",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.Prefab"), null,
                    new ConfigurationManagerAttributes { Order = 3985 }));

            // Range 0–100, default 100.
            BonusSpawnChance = cfg.Bind(
                "Bonemass",
                "(Throw Summon) Chance",
                100f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.Chance"), new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { Order = 3980 }));

            // Integer range 1–10, default 3. A stored 0 loads as 1 and a stored 25 loads as 10.
            BonusSpawnCount = cfg.Bind(
                "Bonemass",
                "(Throw Summon) Count",
                3,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.Count"), new AcceptableValueRange<int>(1, 10),
                    new ConfigurationManagerAttributes { Order = 3975 }));

            // Range 0–30, default 8.
            BonusSpawnMinDistanceFromBoss = cfg.Bind(
                "Bonemass",
                "(Throw Summon) MinDistanceFromBoss",
                8f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.ThrowSummon.MinDistanceFromBoss"), new AcceptableValueRange<float>(0f, 30f),
                    new ConfigurationManagerAttributes { Order = 3970 }));

            // The phase group starts at 2000 with no divider call before it, so it follows
            // MinDistanceFromBoss (3970) directly in the list.
            PhaseMessage = cfg.Bind(
                "Bonemass",
                "(Phase) Message",
                "",
                new ConfigDescription(LocalizationManager.Desc("Bonemass.Phase.Message"), null,
                    new ConfigurationManagerAttributes { Order = 2000 }));

            // Range 1–100, default 50. A stored 0 loads as 1.
            PhaseMessageHP = cfg.Bind(
                "Bonemass",
                "(Phase) MessageHP",
                50f,
                new ConfigDescription(LocalizationManager.Desc("Bonemass.Phase.MessageHP"), new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 1990 }));
        }
    }
}
