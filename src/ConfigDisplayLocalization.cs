/*
 * Gives the plugin's config entries Korean display names in the ConfigurationManager window when
 * the game language is Korean, and restores the raw keys otherwise. ApplyDisplayNames walks every
 * entry. For each visible ConfigurationManagerAttributes tag, BuildDispName splits a "(Group)
 * Item" key with KeyPattern, translates each half through GroupNameKo and ItemNameKo, and falls
 * back to English and records the miss when a half has no entry. Harmony postfixes on the game's
 * Minimap and Chat language-change methods call RefreshForLanguageChange. That method re-reads the
 * language, recomputes names, asks ConfigurationManager by reflection to rebuild its list, and
 * re-logs the queen messages.
 */
namespace bossadd
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using BepInEx.Configuration;
    using HarmonyLib;

    public static class ConfigDisplayLocalization
    {
        /// <summary>
        /// Splits a key into group and item. Group 1 is everything inside the first parentheses,
        /// which may not contain ')', and group 2 is the non-empty rest after optional whitespace.
        /// "(Boss Stat) HPMult" gives "Boss Stat" and "HPMult". A bare "HPMult" or "() X" does not
        /// match, since the group needs at least one character.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex(@"^\(([^)]+)\)\s*(.+)$");

        /// <summary>
        /// Group label translations, matched exactly and case-sensitively against regex group 1. A
        /// label absent here is shown in English and reported by ApplyDisplayNames. "Brood Morph"
        /// is also reached through the Legion remap in BuildDispName. A repeated key would make
        /// this initializer throw when the class is first touched.
        /// </summary>
        private static readonly Dictionary<string, string> GroupNameKo = new Dictionary<string, string>
        {
            { "Boss Stat", "보스 스탯" },
            { "Horn Attack", "뿔 공격" },
            { "Lightning", "번개" },
            { "Summon", "소환" },
            { "Special Summon", "특수 소환" },
            { "Phase", "페이즈" },
            { "Split Summon", "분열 소환" },
            { "Kill Condition", "처치 조건" },
            { "Mini Stat", "분열체 스탯" },
            { "Mini Resist", "분열체 저항" },
            { "Throw Projectile", "투척 공격" },
            { "Throw Summon", "투척 소환" },
            { "Air Breath", "공중 브레스" },
            { "Ground Breath", "지상 브레스" },
            { "Dragon Fear", "드래곤 피어" },
            { "Dragon Shockwave", "드래곤 충격파" },
            { "Rock Throw", "돌 던지기" },
            { "Rock Splash", "돌 스플래시" },
            { "Tree Spawn", "나무 소환" },
            { "Breath Summon", "브레스 소환" },
            { "HP Summon", "체력 소환" },
            { "Timer Summon", "타이머 소환" },
            { "Beam", "빔" },
            { "Curse", "저주" },
            { "Meteor", "운석" },
            { "Forced Pattern", "강제 패턴" },
            { "Head Pattern", "머리 패턴" },
            { "Enervate", "탈력" },
            { "HP Threshold", "체력 임계값" },
            { "Divider", "구분선" },
            { "Transform", "변신" },
            { "Legion", "군단" },
            { "General", "일반" },
            { "Undermine", "땅 파헤치기" },
            { "Acid Pool", "산성 웅덩이" },
            { "Roar Knockback", "포효 넉백" },
            { "Acid Scatter", "산성 흩뿌리기" },
            { "Thorn Frenzy", "가시 난무" },
            { "Venom Paralysis", "극독마비" },
            { "Shadow Tick", "그림자 진드기" },
            { "Brood Morph", "유충 변태" },
            { "Slap Tempo", "휘두르기 속도 변화" },
        };

        /// <summary>
        /// Item name translations, matched exactly and case-sensitively against regex group 2 and
        /// independently of the group, so one entry such as "Enabled" serves every section.
        /// Different keys may share a Korean text, as HPMult and HealthMultiplier do, but each key
        /// must be unique or the initializer throws. The BroodMorph* entries leave out the
        /// brood-morph wording, which the remapped "Brood Morph" group label shows instead.
        /// </summary>
        private static readonly Dictionary<string, string> ItemNameKo = new Dictionary<string, string>
        {
            { "Enabled", "사용" },
            { "HPThreshold", "체력 임계값" },
            { "HPThresholdMessage", "체력 임계값 멘트" },
            { "Message", "멘트" },
            { "MessageHP", "멘트 체력%" },
            { "Count", "개수" },
            { "Level", "레벨" },
            { "Scale", "크기" },
            { "Prefab", "프리팹" },
            { "VFX", "이펙트" },
            { "VFXScale", "이펙트 크기" },
            { "PushForce", "넉백" },
            { "PushForceY", "수직 넉백" },
            { "DamageBlunt", "타격 데미지" },
            { "DamageSlash", "베기 데미지" },
            { "DamagePierce", "관통 데미지" },
            { "DamageFire", "화염 데미지" },
            { "DamageFrost", "냉기 데미지" },
            { "DamageLightning", "번개 데미지" },
            { "DamagePoison", "독 데미지" },
            { "StaggerMult", "스태거 배율" },
            { "Duration", "지속시간" },
            { "Radius", "반경" },
            { "Range", "사거리" },
            { "Angle", "각도" },
            { "Height", "높이" },
            { "Interval", "간격" },
            { "TickInterval", "틱 간격" },
            { "StartDelay", "시작 지연" },
            { "SafeZoneRadius", "안전지대 반경" },
            { "ProcChance", "발동 확률" },
            { "Chance", "확률" },
            { "Anim", "애니메이션" },
            { "AttackAnim", "공격 애니메이션" },
            { "TriggerMode", "발동 방식" },
            { "HealthStepCount", "체력 구간 수" },
            { "TimerInterval", "타이머 간격" },
            { "MaxTotal", "최대 소환수" },
            { "UseCLLC", "CLLC 사용" },
            { "SpawnRadius", "소환 반경" },
            { "SpawnDelay", "소환 지연" },
            { "SpawnVFXScale", "소환 이펙트 크기" },
            { "HorizontalForce", "수평 힘" },
            { "VerticalForce", "수직 힘" },
            { "AffectsBlocking", "가드 영향" },
            { "GlowEnabled", "발광 사용" },
            { "GlowColor", "발광 색상" },
            { "GlowIntensity", "발광 강도" },
            { "HornGlowEnabled", "뿔 발광 사용" },
            { "HornGlowColor", "뿔 발광 색상" },
            { "HornGlowIntensity", "뿔 발광 강도" },
            { "HornGlowScale", "뿔 발광 크기" },
            { "BodyLightningEnabled", "몸 번개 사용" },
            { "BodyLightningScale", "몸 번개 크기" },
            { "BodyLightningSpread", "몸 번개 퍼짐" },
            { "StompAnim", "스톰프 애니메이션" },
            { "DotDuration", "지속피해 시간" },
            { "DotMinDamage", "지속피해 최소" },
            { "DotMaxDamage", "지속피해 최대" },
            { "OrderEnabled", "순서 조건 사용" },
            { "WrongOrderHeal", "오순서 회복량" },
            { "MiniSaveMessage", "구조 멘트" },
            { "MiniSaveVFXScale", "구조 이펙트 크기" },
            { "MiniInvulnerable", "미니 무적" },
            { "MiniLeashDistance", "미니 이탈 거리" },
            { "DamageMult", "데미지 배율" },
            { "HPMult", "체력 배율" },
            { "SpeedMult", "이동속도 배율" },
            { "AttackRangeMult", "공격범위 배율" },
            { "AttackIntervalMult", "공격주기 배율" },
            { "AnimationSpeedMult", "애니메이션속도 배율" },
            { "Blunt", "타격" },
            { "Slash", "베기" },
            { "Pierce", "관통" },
            { "Fire", "화염" },
            { "Frost", "냉기" },
            { "Lightning", "번개" },
            { "Poison", "독" },
            { "Spirit", "영혼" },
            { "HitRadius", "판정 반경" },
            { "StickyEnabled", "점착 효과 사용" },
            { "StickySourceEffect", "점착 원본 효과" },
            { "StickyDisplayName", "점착 표시 이름" },
            { "StickyDuration", "점착 지속시간" },
            { "PushForceFallback", "넉백 보정값" },
            { "SpawnOffsetDistance", "소환 오프셋 거리" },
            { "AimHeightOffset", "조준 높이 보정" },
            { "MinDistanceFromBoss", "보스와 최소거리" },
            { "BarkColor", "나무껍질 색상" },
            { "BarkColorEnabled", "나무껍질 색상 사용" },
            { "StripeGlowEnabled", "줄무늬 발광 사용" },
            { "StripeGlowColor", "줄무늬 발광 색상" },
            { "StripeGlowIntensity", "줄무늬 발광 강도" },
            { "ArcHeight", "포물선 높이" },
            { "BurstCount", "버스트 수" },
            { "BurstInterval", "버스트 간격" },
            { "Speed", "속도" },
            { "DetectRange", "감지 거리" },
            { "RingSpawnDelay", "링 생성 지연" },
            { "RingStartRadius", "링 시작 반경" },
            { "RingRadius", "링 최대 반경" },
            { "RingExpandDuration", "링 확산 시간" },
            { "HpSnapPercent", "체력 고정 비율" },
            { "JumpAvoidHeight", "점프 회피 높이" },
            { "BonusDamage", "추가 데미지" },
            { "IconTint", "아이콘 색조" },
            { "ProjectileNameFilter", "발사체 이름 필터" },
            { "CountMultiplier", "개수 배율" },
            { "FallSpeedMultiplier", "낙하속도 배율" },
            { "AttackSpeedMultiplier", "공격속도 배율" },
            { "HealthMultiplier", "체력 배율" },
            { "MoveSpeedMultiplier", "이동속도 배율" },
            { "ExpandDuration", "확산 시간" },
            { "ImpactVFX", "충돌 이펙트" },
            { "ImpactVFXScale", "충돌 이펙트 크기" },
            { "ImpactVFXScaleMultiplier", "충돌 이펙트 배율" },
            { "ImpactRadius", "충돌 반경" },
            { "TargetRadius", "대상 탐색 반경" },
            { "Delay", "지연" },
            { "MeleeRangeThreshold", "근접 판정 거리" },
            { "NoMeleeCastInterval", "비근접 발동 간격" },
            { "ForcedTriggerMinInterval", "강제발동 최소간격" },
            { "TakeoffEnabled", "이륙 시 발동" },
            { "ModelScale", "모델 크기" },
            { "ModelYOffset", "모델 Y 오프셋" },
            { "HitboxScale", "판정 크기" },
            { "MaxHealthRatio", "최대체력 비율" },
            { "BeamProjectileCount", "빔 발사체 수" },
            { "BeamSpeedMultiplier", "빔 속도 배율" },
            { "BeamDamageMultiplier", "빔 데미지 배율" },
            { "BeamAttackInterval", "빔 공격 간격" },
            { "InvulnMessage", "무적 멘트" },
            { "BeamBurstInterval", "빔 발사 간격" },
            { "WrongMessage", "오답 멘트" },
            { "HealVFXScale", "회복 이펙트 크기" },
            { "ColorBrightness", "색상 밝기" },
            { "WrongEnervateDuration", "오답 탈력 시간" },
            { "WrongBossHealPercent", "오답 보스 회복%" },
            { "CorrectMessage", "정답 멘트" },
            { "CorrectNoStunMessage", "정답(무력화 없음) 멘트" },
            { "StunDuration", "무력화 시간" },
            { "StunVFX", "무력화 이펙트" },
            { "StunVFXInterval", "무력화 이펙트 간격" },
            { "StunVFXScale", "무력화 이펙트 크기" },
            { "TimeLimit", "제한시간" },
            { "TimeoutMessage", "시간초과 멘트" },
            { "TimerScale", "타이머 크기" },
            { "HPStep", "체력 구간" },
            { "Latch", "유지" },
            { "Damage", "데미지" },
            { "Cooldown", "쿨타임" },
            { "MinAltitude", "최소 고도" },
            { "FurColorEnabled", "털 색상 사용" },
            { "FurColor", "털 색상" },
            { "FurColorIntensity", "털 색상 강도" },
            { "FurBrightnessThreshold", "털 밝기 임계값" },
            { "ShockSlowPercent", "감전 둔화율" },
            { "ShockDuration", "감전 지속시간" },
            { "WobbleAngle", "흔들림 각도" },
            { "WobblePeriod", "흔들림 주기" },
            { "TrackingRotSpeed", "추적 회전 속도" },
            { "FireRateMultiplier", "발사 속도 배율" },
            { "PhaseMessage", "페이즈 멘트" },
            { "MiniSaveVFX", "구조 이펙트" },
            { "MaxNestCount", "최대 둥지 수" },
            { "NestHealth", "둥지 체력" },
            { "NestVisualPrefab", "둥지 외형 프리팹" },
            { "NestSpawnPrefabs", "둥지 소환 프리팹 목록" },
            { "NestSpawnInterval", "둥지 소환 주기" },
            { "NestSpawnCount", "둥지 1회 소환 수" },
            { "MaxHiveMonsters", "둥지 소환 몬스터 최대 수" },
            { "MinTeleportDistance", "최소 터널링 이동거리" },
            { "NestDestroyedMessage", "둥지 파괴 멘트" },
            { "NestDestroyedVFX", "둥지 파괴 이펙트" },
            { "NestDeathKillsMonsters", "둥지 파괴 시 소환물 소멸" },
            { "NestDeathMaxDelay", "소환물 소멸 최대 지연" },
            { "ShieldThreshold", "방패 발동 기준 마릿수" },
            { "ShieldDamageMultiplier", "방패 피해 배율" },
            { "ShieldActivateMessage", "방패 활성 멘트" },
            { "ShieldDeactivateMessage", "방패 해제 멘트" },
            { "ShieldMaintainedMessage", "방패 유지 멘트" },
            { "ShieldVisualMode", "방패 외형 방식" },
            { "ShieldColor", "방패 색상" },
            { "ShieldColorIntensity", "방패 발광 세기" },
            { "ShieldVFX", "방패 이펙트" },
            { "ShieldVFXScale", "방패 이펙트 크기" },
            { "ShieldLightEnabled", "방패 조명 사용" },
            { "ShieldLightColor", "방패 조명 색상" },
            { "ShieldLightIntensity", "방패 조명 밝기" },
            { "ShieldLightRange", "방패 조명 범위" },
            { "DevForceTunnelInterval", "개발용 강제 터널링 주기" },
            { "DevLog", "개발 로그" },
            { "WarnTime", "경고 시간" },
            { "DamageType", "피해 속성" },
            { "BurstVFX", "터짐 이펙트" },
            { "TelegraphColor", "조준핀 색상" },
            { "TickDamage", "틱 피해" },
            { "RadiusMultiplier", "반경 배율" },
            { "DurationOverride", "지속시간 덮어쓰기" },
            { "TriggerDelay", "발동 지연" },
            { "NestSpawnTable", "둥지 소환 확률표" },
            { "BroodMorphEnabled", "사용" },
            { "BroodMorphTime", "시간" },
            { "BroodMorphWarnTime", "예고 시간" },
            { "BroodMorphResultTable", "결과 확률표" },
            { "BroodMorphMarkColor", "표시 색상" },
            { "BroodMorphVFX", "이펙트" },
            { "BroodMorphMarkIntensity", "표시 밝기" },
            { "BroodMorphLightRange", "조명 범위" },
            { "StatusEffectName", "상태이상 표시 이름" },
            { "MergeDistance", "병합 거리" },
            { "PushDistance", "밀림 거리" },
            { "RingColor", "충격파 링 색상" },
            { "CountMin", "최소 개수" },
            { "CountMax", "최대 개수" },
            { "RadiusMin", "최소 거리" },
            { "RadiusMax", "최대 거리" },
            { "SizeMultiplier", "크기 배율" },
            { "BurstVFXScale", "터짐 이펙트 배율" },
            { "CameraShakeStrength", "화면 흔들림 세기" },
            { "BurstSFX", "터짐 소리" },
            { "MinInterval", "최소 간격" },
            { "StartBeforeEnd", "모션 종료 전 시작" },
            { "TargetRange", "조준 탐지 거리" },
            { "MinSpacing", "원 최소 간격" },
            { "RainDuration", "원 생성 시간" },
            { "CircleRadius", "원 반경" },
            { "CircleColor", "원 색상" },
            { "SpikeLifetime", "가시 유지 시간" },
            { "SpikeSFX", "가시 소리" },
            { "Emote", "이모션" },
            { "IconFrom", "아이콘 출처" },
            { "SpikeHeight", "가시 높이" },
            { "SpikeTiltMax", "가시 기울기 최대" },
            { "DroolParticle", "침 파티클" },
            { "DroolColor", "침 색상" },
            { "DroolEmissionMultiplier", "침 방출량 배율" },
            { "ChaseDetectRange", "조준 탐지 거리" },
            { "KnockbackDistance", "넉백 거리" },
            { "StaggerMultiplier", "경직 배율" },
            { "DroolGlowIntensity", "침 발광 세기" },
            { "PlayerRadiusMin", "플레이어 주변 최소 거리" },
            { "PlayerRadiusMax", "플레이어 주변 최대 거리" },
            { "PierceFootDuration", "발등 관통 지속시간" },
            { "PierceFootSlowMultiplier", "발등 관통 이속 감소" },
            { "HitCooldown", "같은 대상 재피격 간격" },
            { "BracketSize", "구간 크기" },
            { "SummonMessage", "소환 멘트" },
            { "CountPerBrood", "무리당 소환 수" },
            { "SummonVFX", "소환 이펙트" },
            { "SummonVFXScale", "소환 이펙트 크기" },
            { "ForcedRoarVanillaSummon", "강제 포효 때 바닐라 소환" },
            { "Color", "색상" },
            { "Glossiness", "광택" },
            { "AttachRange", "덤벼드는 사거리" },
            { "LungeSpeedMultiplier", "덤벼 날아가는 속도 배율" },
            { "FixedDamage", "고정 피해" },
            { "DamageInterval", "피해 간격" },
            { "MaxAttachTime", "최대 부착 시간" },
            { "HitsToDie", "죽기까지 맞는 횟수" },
            { "HealMultiplier", "회복 배율" },
            { "SpeedMultiplier", "이동속도 배율" },
            { "StrikeSpeed", "내려치기 속도" },
            { "StrikeWindow", "내려치기 구간 길이" },
            { "SpeedSteps", "들어올리기 속도 목록" },
        };

        /// <summary>
        /// English names that have no translation, collected by BuildDispName. The HashSet keeps
        /// each name once. These sets are never cleared here, so a name found missing on one pass
        /// is reported again on every later ApplyDisplayNames call, including English passes, where
        /// BuildDispName adds nothing new.
        /// </summary>
        private static readonly HashSet<string> s_missingGroups = new HashSet<string>();
        private static readonly HashSet<string> s_missingItems = new HashSet<string>();

        /// <summary>
        /// Keeps the 'ConfigurationManager not installed' note to one log line per process, however
        /// many language changes occur.
        /// </summary>
        private static bool s_configManagerMissingLogged;

        /// <summary>
        /// Sets DispName on every visible attribute tag of every entry in cfg. The language is read
        /// once, so one pass never mixes languages. In English, DispName becomes the raw key, which
        /// overwrites any Korean name left by an earlier pass; switching back to English undoes the
        /// translation this way. Entries with no description or no tags are left alone.
        /// </summary>
        public static void ApplyDisplayNames(ConfigFile cfg)
        {
            bool ko = LocalizationManager.IsKorean;
            foreach (var kv in cfg.Keys)
            {
                // kv is the ConfigDefinition, and only its Key feeds the display name, so the
                // section never appears in it.
                ConfigEntryBase entry = cfg[kv];
                var tags = entry.Description?.Tags;
                if (tags == null)
                {
                    continue;
                }
                foreach (object tag in tags)
                {
                    if (!(tag is ConfigurationManagerAttributes attrs))
                    {
                        continue;
                    }
                    // Some entries keep their DispName and add nothing to the missing sets. These
                    // are entries whose name is hidden, such as the divider lines from
                    // ConfigSectionDivider, and entries that are not browsable, such as migration
                    // markers, whose "(Migration) ..." keys would otherwise count as a missing
                    // group. A null Browsable counts as visible.
                    if (attrs.HideSettingName == true || attrs.Browsable == false)
                    {
                        continue;
                    }
                    // If one entry carries several attribute tags, each gets the same computed
                    // name.
                    attrs.DispName = BuildDispName(kv.Key, ko);
                }
            }

            // The warnings are written after the whole pass, so each one lists every missing name
            // at once, joined by commas. The message notes that these names are shown in the
            // original English.
            if (s_missingGroups.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"[BossAdd:설정화면] 한국어 그룹명 번역 누락 {s_missingGroups.Count}건 — " +
                    string.Join(", ", s_missingGroups) +
                    " (영어 원문으로 표시됨)");
            }
            if (s_missingItems.Count > 0)
            {
                Plugin.Log.LogWarning(
                    $"[BossAdd:설정화면] 한국어 항목명 번역 누락 {s_missingItems.Count}건 — " +
                    string.Join(", ", s_missingItems) +
                    " (영어 원문으로 표시됨)");
            }
        }

        /// <summary>
        /// The order matters. LocalizationManager.Init must run first so IsKorean reflects the new
        /// language. Names are recomputed before ConfigurationManager rebuilds, so the rebuilt list
        /// picks up the new DispName values. The queen message dump comes last. Only the plugin's
        /// main config file is relabeled here.
        /// </summary>
        public static void RefreshForLanguageChange()
        {
            LocalizationManager.Init();
            ApplyDisplayNames(Plugin.Instance.Config);
            ForceConfigManagerRebuild();
            QueenMessageLocalization.LogAllForCurrentLanguage();
        }

        /// <summary>
        /// Finds ConfigurationManager by type name through reflection, so there is no compile-time
        /// dependency on it. Without that mod it logs once and returns. If the window's static
        /// instance field is null or absent, it returns quietly. Otherwise it calls
        /// BuildSettingList with no arguments. Any exception is logged as a warning and swallowed,
        /// so it does not escape the Harmony postfix into the game's language-change method.
        /// </summary>
        private static void ForceConfigManagerRebuild()
        {
            try
            {
                System.Type cmType = AccessTools.TypeByName(
                    "ConfigurationManager.ConfigurationManager");
                if (cmType == null)
                {
                    if (!s_configManagerMissingLogged)
                    {
                        s_configManagerMissingLogged = true;
                        Plugin.Log.LogInfo(
                            "[BossAdd:설정화면] ConfigurationManager 미설치 — 설정 창 이름 즉시 갱신 생략"
                            + "(기능 자체엔 영향 없음, 재시작하면 새 언어로 표시됨).");
                    }
                    return;
                }

                // GetValue(null) reads a static field. AccessTools.Field yields null when the
                // field is absent, and ?. turns that into a null instance.
                object cmInstance = AccessTools.Field(cmType, "instance")?.GetValue(null);
                if (cmInstance == null)
                {
                    return;
                }

                MethodInfo buildMethod = AccessTools.Method(cmType, "BuildSettingList");
                // The ?. makes a missing BuildSettingList a no-op rather than an exception.
                buildMethod?.Invoke(cmInstance, null);

                Plugin.Log.LogInfo(
                    "[BossAdd:설정화면] 언어 변경 감지 — 항목 이름 재계산 + 설정 목록 재구성 완료.");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning(
                    "[BossAdd:설정화면] 설정 목록 강제 재구성 실패 — " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the key unchanged when the language is not Korean or the key lacks the "(Group)
        /// Item" shape; such keys are not recorded as missing. Otherwise each half is translated
        /// independently, falling back to its English text and recording the miss. For example,
        /// "(Summon) Count" becomes "(소환) 개수", while "(Summon) Foo" becomes "(소환) Foo" and adds
        /// "Foo" to s_missingItems.
        /// </summary>
        private static string BuildDispName(string key, bool korean)
        {
            if (!korean)
            {
                return key;
            }

            Match m = KeyPattern.Match(key);
            if (!m.Success)
            {
                return key;
            }

            string groupEn = m.Groups[1].Value;
            string itemEn = m.Groups[2].Value;

            // BroodMorph items are keyed under Legion but displayed under their own group label.
            // For example, "(Legion) BroodMorphTime" becomes "(유충 변태) 시간".
            if (groupEn == "Legion" && itemEn.StartsWith("BroodMorph"))
            {
                groupEn = "Brood Morph";
            }

            string groupKo;
            if (!GroupNameKo.TryGetValue(groupEn, out groupKo))
            {
                groupKo = groupEn;
                s_missingGroups.Add(groupEn);
            }

            string itemKo;
            if (!ItemNameKo.TryGetValue(itemEn, out itemKo))
            {
                itemKo = itemEn;
                s_missingItems.Add(itemEn);
            }
            // The result is rebuilt with exactly one space, so "(Summon)Count" and "(Summon)
            // Count" both display as "(소환) 개수".
            return $"({groupKo}) {itemKo}";
        }
    }

    /// <summary>
    /// As a postfix, this runs after the body of the game's Minimap.OnLanguageChange has finished.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "OnLanguageChange")]
    internal static class ConfigLanguageChangeMinimapPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            ConfigDisplayLocalization.RefreshForLanguageChange();
        }
    }

    /// <summary>
    /// A second hook with the same refresh. If both game methods run for one language change, the
    /// full refresh and its log lines happen twice.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "OnLanguageChanged")]
    internal static class ConfigLanguageChangeChatPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            ConfigDisplayLocalization.RefreshForLanguageChange();
        }
    }
}
