/*
 * Binds the settings of the Queen's thorn frenzy into the shared The Queen section as static
 * ConfigEntry properties. Each entry has a localized description, an acceptable range where one
 * applies, and a ConfigurationManager Order. The Order values step down from 7560 to 7320, which
 * keeps the group in this sequence and ahead of the venom paralysis group's 7280 to 7190. Right
 * after WarnTime is bound, a one-time migration may replace its stored value, and a divider is
 * inserted once every entry exists.
 */
using BepInEx.Configuration;

namespace bossadd
{
    // === (더 퀸) '가시 난무' 설정 ===
    // [Order] 값과 Divider 배지로 설정 화면에 노출.
    public static class QueenThornFrenzyConfig
    {
        /// <summary>
        /// Each property stays null until Bind assigns it, so reading any of them earlier throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> HPThreshold { get; private set; }
        public static ConfigEntry<string> HPThresholdMessage { get; private set; }
        public static ConfigEntry<float> MinInterval { get; private set; }
        public static ConfigEntry<float> StartBeforeEnd { get; private set; }
        public static ConfigEntry<float> ChaseDetectRange { get; private set; }
        public static ConfigEntry<int> CountMin { get; private set; }
        public static ConfigEntry<int> CountMax { get; private set; }
        public static ConfigEntry<float> PlayerRadiusMin { get; private set; }
        public static ConfigEntry<float> PlayerRadiusMax { get; private set; }
        public static ConfigEntry<float> MinSpacing { get; private set; }
        public static ConfigEntry<float> RainDuration { get; private set; }
        public static ConfigEntry<float> WarnTime { get; private set; }
        public static ConfigEntry<float> CircleRadius { get; private set; }
        public static ConfigEntry<string> CircleColor { get; private set; }
        public static ConfigEntry<float> Damage { get; private set; }
        public static ConfigEntry<SimpleDamageType> DamageType { get; private set; }
        public static ConfigEntry<float> KnockbackDistance { get; private set; }
        public static ConfigEntry<float> StaggerMultiplier { get; private set; }
        public static ConfigEntry<float> HitCooldown { get; private set; }
        public static ConfigEntry<float> PierceFootDuration { get; private set; }
        public static ConfigEntry<float> PierceFootSlowMultiplier { get; private set; }
        public static ConfigEntry<float> SpikeHeight { get; private set; }
        public static ConfigEntry<float> SpikeLifetime { get; private set; }
        public static ConfigEntry<float> SpikeTiltMax { get; private set; }
        public static ConfigEntry<string> SpikeSFX { get; private set; }

        public static void Bind(ConfigFile cfg)
        {
            // A boolean needs no acceptable-value list, hence the null; the same holds for the
            // string and enum entries below.
            Enabled = cfg.Bind("The Queen", "(Thorn Frenzy) Enabled", true,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.Enabled"), null,
                    new ConfigurationManagerAttributes { Order = 7560 }));
            // Range 1 to 100, with the default at the top of the range; the venom paralysis
            // threshold in the same section defaults to 70.
            HPThreshold = cfg.Bind("The Queen", "(Thorn Frenzy) HPThreshold", 100f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.HPThreshold"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 7550 }));
            HPThresholdMessage = cfg.Bind("The Queen", "(Thorn Frenzy) HPThresholdMessage", "",
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.HPThresholdMessage"), null,
                    new ConfigurationManagerAttributes { Order = 7540 }));
            // MinInterval defaults to 0, the bottom of its 0 to 60 range.
            MinInterval = cfg.Bind("The Queen", "(Thorn Frenzy) MinInterval", 0f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.MinInterval"),
                    new AcceptableValueRange<float>(0f, 60f),
                    new ConfigurationManagerAttributes { Order = 7530 }));
            // StartBeforeEnd accepts 0 to 5 with a default of 0.3, and ChaseDetectRange below
            // accepts 1 to 100 with a default of 20.
            StartBeforeEnd = cfg.Bind("The Queen", "(Thorn Frenzy) StartBeforeEnd", 0.3f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.StartBeforeEnd"),
                    new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 7520 }));
            ChaseDetectRange = cfg.Bind("The Queen", "(Thorn Frenzy) ChaseDetectRange", 20f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.ChaseDetectRange"),
                    new AcceptableValueRange<float>(1f, 100f),
                    new ConfigurationManagerAttributes { Order = 7510 }));
            // CountMin and CountMax are bound independently, with the same 1 to 300 range and the
            // same default of 50, so with defaults the two bounds are equal.
            CountMin = cfg.Bind("The Queen", "(Thorn Frenzy) CountMin", 50,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.CountMin"),
                    new AcceptableValueRange<int>(1, 300),
                    new ConfigurationManagerAttributes { Order = 7500 }));
            CountMax = cfg.Bind("The Queen", "(Thorn Frenzy) CountMax", 50,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.CountMax"),
                    new AcceptableValueRange<int>(1, 300),
                    new ConfigurationManagerAttributes { Order = 7490 }));
            // PlayerRadiusMin may be 0, while PlayerRadiusMax has a floor of 0.1, so the maximum
            // can never be set to zero; their defaults are 0 and 1.
            PlayerRadiusMin = cfg.Bind("The Queen", "(Thorn Frenzy) PlayerRadiusMin", 0f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.PlayerRadiusMin"),
                    new AcceptableValueRange<float>(0f, 20f),
                    new ConfigurationManagerAttributes { Order = 7480 }));
            PlayerRadiusMax = cfg.Bind("The Queen", "(Thorn Frenzy) PlayerRadiusMax", 1f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.PlayerRadiusMax"),
                    new AcceptableValueRange<float>(0.1f, 20f),
                    new ConfigurationManagerAttributes { Order = 7470 }));
            MinSpacing = cfg.Bind("The Queen", "(Thorn Frenzy) MinSpacing", 0f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.MinSpacing"),
                    new AcceptableValueRange<float>(0f, 10f),
                    new ConfigurationManagerAttributes { Order = 7460 }));
            // RainDuration, and SpikeLifetime further down, share the 0.1 to 10 range and the 1.5
            // default.
            RainDuration = cfg.Bind("The Queen", "(Thorn Frenzy) RainDuration", 1.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.RainDuration"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 7450 }));
            // This entry must be bound before the migration below, because that closure reads and
            // writes WarnTime.
            WarnTime = cfg.Bind("The Queen", "(Thorn Frenzy) WarnTime", 0.3f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.WarnTime"),
                    new AcceptableValueRange<float>(0.1f, 5f),
                    new ConfigurationManagerAttributes { Order = 7440 }));
            // WarnTime 기본값 0.5→0.3. 저장값이 정확히 0.5f인 경우에만 1회성으로 0.3으로 교체한다.
            // 이후 사용자가 다시 0.5를 직접 고르는 행동은 되돌리지 않는다.
            ConfigMigration.RunOnce(cfg, "The Queen", "ThornFrenzy.WarnTime.v62.0.5To0.3", () =>
            {
                // Approximately tolerates small float differences, so a stored value that reads
                // back as about 0.5 is replaced, while any other stored value, such as 0.4, is
                // left alone.
                if (UnityEngine.Mathf.Approximately(WarnTime.Value, 0.5f))
                {
                    WarnTime.Value = 0.3f;
                    Plugin.Log.LogInfo("[퀸가시난무] WarnTime 저장값(0.5)을 사용자 요청대로 0.3으로 1회성 교체함.");
                }
            });
            CircleRadius = cfg.Bind("The Queen", "(Thorn Frenzy) CircleRadius", 0.6f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.CircleRadius"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 7430 }));
            // The color is stored as free text with no acceptable-value list, so any string is
            // accepted at bind time, and turning it into a Color is left to whoever reads Value.
            CircleColor = cfg.Bind("The Queen", "(Thorn Frenzy) CircleColor", "#FF2A2A",
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.CircleColor"), null,
                    new ConfigurationManagerAttributes { Order = 7420 }));
            // Damage spans 0 to 500 with a default of 50; KnockbackDistance and StaggerMultiplier
            // below both use 0 to 20.
            Damage = cfg.Bind("The Queen", "(Thorn Frenzy) Damage", 50f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.Damage"),
                    new AcceptableValueRange<float>(0f, 500f),
                    new ConfigurationManagerAttributes { Order = 7410 }));
            // Bound as an enum, so the file stores a SimpleDamageType member name, defaulting to
            // Pierce.
            DamageType = cfg.Bind("The Queen", "(Thorn Frenzy) DamageType", SimpleDamageType.Pierce,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.DamageType"), null,
                    new ConfigurationManagerAttributes { Order = 7400 }));
            KnockbackDistance = cfg.Bind("The Queen", "(Thorn Frenzy) KnockbackDistance", 0.1f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.KnockbackDistance"),
                    new AcceptableValueRange<float>(0f, 20f),
                    new ConfigurationManagerAttributes { Order = 7390 }));
            StaggerMultiplier = cfg.Bind("The Queen", "(Thorn Frenzy) StaggerMultiplier", 4f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.StaggerMultiplier"),
                    new AcceptableValueRange<float>(0f, 20f),
                    new ConfigurationManagerAttributes { Order = 7380 }));
            // Its Order of 7375 breaks the step of ten, to fit between StaggerMultiplier at 7380
            // and PierceFootDuration at 7370.
            HitCooldown = cfg.Bind("The Queen", "(Thorn Frenzy) HitCooldown", 0f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.HitCooldown"),
                    new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 7375 }));
            PierceFootDuration = cfg.Bind("The Queen", "(Thorn Frenzy) PierceFootDuration", 2f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.PierceFootDuration"),
                    new AcceptableValueRange<float>(0.5f, 20f),
                    new ConfigurationManagerAttributes { Order = 7370 }));
            // Bounded 0 to 1 with a default of 0.5; it is the only entry in this group capped at
            // 1.
            PierceFootSlowMultiplier = cfg.Bind("The Queen", "(Thorn Frenzy) PierceFootSlowMultiplier", 0.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.PierceFootSlowMultiplier"),
                    new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { Order = 7360 }));
            // SpikeHeight shares the 0.5 floor with PierceFootDuration, with a default of 2 and a
            // cap of 20.
            SpikeHeight = cfg.Bind("The Queen", "(Thorn Frenzy) SpikeHeight", 2f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.SpikeHeight"),
                    new AcceptableValueRange<float>(0.5f, 20f),
                    new ConfigurationManagerAttributes { Order = 7350 }));
            SpikeLifetime = cfg.Bind("The Queen", "(Thorn Frenzy) SpikeLifetime", 1.5f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.SpikeLifetime"),
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { Order = 7340 }));
            // SpikeTiltMax is bounded 0 to 60, with a default of 20.
            SpikeTiltMax = cfg.Bind("The Queen", "(Thorn Frenzy) SpikeTiltMax", 20f,
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.SpikeTiltMax"),
                    new AcceptableValueRange<float>(0f, 60f),
                    new ConfigurationManagerAttributes { Order = 7330 }));
            SpikeSFX = cfg.Bind("The Queen", "(Thorn Frenzy) SpikeSFX", "",
                new ConfigDescription(LocalizationManager.Desc("Queen.ThornFrenzy.SpikeSFX"), null,
                    new ConfigurationManagerAttributes { Order = 7320 }));

            // === 공용 구분선(Divider) 삽입 ===
            ConfigSectionDivider.Insert(cfg, "The Queen", "(Divider) Q-ThornFrenzy", 7600, 7560);
        }
    }
}
