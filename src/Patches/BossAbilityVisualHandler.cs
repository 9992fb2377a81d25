/*
 * Changes boss appearance based on health percentage. Tick runs at most every half second and
 * walks all living characters. It sends Eikthyr, gd_king and Dragon each to its own handler by
 * prefab name. Each handler computes health percent and asks HPThresholdLatchState.HasReached,
 * with a per-effect key, whether the configured threshold has been reached. If it has, the handler
 * parses the configured colour and passes it to a renderer helper and a BossTransformVFX trigger.
 * Because this check repeats on every tick, the helpers may be called on many ticks. A Harmony
 * postfix on Character.OnDeath clears those helpers' per-object state for the same three prefabs.
 */
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BossAbilityVisualHandler
    {
        /// <summary>
        /// One shared timestamp throttles the whole scan, not each character separately.
        /// </summary>
        private const float TickInterval = 0.5f;
        private static float s_nextTick = 0f;

        public static void Tick()
        {
            if (Time.time < s_nextTick) return;
            // The next tick is scheduled from the current time, so a long gap between frames does
            // not produce catch-up ticks.
            s_nextTick = Time.time + TickInterval;

            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead()) continue;
                string prefab = Utils.GetPrefabName(character.gameObject);
                switch (prefab)
                {
                    case "Eikthyr":           HandleEikthyr(character); break;
                    // ElderRendererFilter is the constant "gd_king", so it serves both as the
                    // Elder's prefab name here and as the renderer name filter in HandleElder.
                    case ElderRendererFilter: HandleElder(character);   break;
                    case "Dragon":            HandleModer(character);   break;
                }
            }
        }

        private static float HpPct(Character c)
        {
            float max = c.GetMaxHealth();
            // A zero or negative max health reports 100 percent, so no threshold below 100 can be
            // crossed. Otherwise, for example, 300 of 1200 gives 25.
            return max > 0f ? c.GetHealth() / max * 100f : 100f;
        }

        private static Color ParseColor(string hex, string fallbackLogTag)
        {
            // Invalid colour text from config is logged under the given tag and replaced by white
            // instead of throwing.
            if (!ColorUtility.TryParseHtmlString(hex, out var color))
            {
                Plugin.Log.LogWarning($"[{fallbackLogTag}] 색상 '{hex}' 파싱 실패 — 흰색으로 대체.");
                color = Color.white;
            }
            return color;
        }

        private static void HandleEikthyr(Character c)
        {
            float hp = HpPct(c);

            if (EikthyrSummonConfig.HornGlowEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "eikthyr_hornlaunch", hp, EikthyrSummonConfig.HornLaunchHealthThreshold.Value))
            {
                var color = ParseColor(EikthyrSummonConfig.HornGlowColor.Value, "Eikthyr:뿔발광");
                EikthyrHornGlowMesh.Apply(c.gameObject, color, EikthyrSummonConfig.HornGlowIntensity.Value,
                    $"Eikthyr:뿔발광");
                BossTransformVFX.TriggerOnce(c, "eikthyr_transform_horn", BossTransformVFX.PlayEikthyrTransform);
            }

            if (EikthyrSummonConfig.BodyLightningEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "eikthyr_phase2", hp, EikthyrSummonConfig.Phase2HealthThreshold.Value))
            {
                var color = ParseColor(EikthyrSummonConfig.HornGlowColor.Value, "Eikthyr:몸번개");
                BossSparcsLightningEffect.ApplyBodyLightningSelf(c.gameObject, color,
                    EikthyrSummonConfig.HornGlowIntensity.Value,
                    EikthyrSummonConfig.BodyLightningScale.Value,
                    EikthyrSummonConfig.BodyLightningSpread.Value,
                    $"Eikthyr:몸번개");
                BossTransformVFX.TriggerOnce(c, "eikthyr_transform_lightning", BossTransformVFX.PlayEikthyrTransform);
            }
        }

        private const string ElderRendererFilter = "gd_king";

        private static void HandleElder(Character c)
        {
            float hp = HpPct(c);

            if (TheElderConfig.RockThrowStripeGlowEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "elder_rockthrow", hp, TheElderConfig.RockThrowHealthThreshold.Value))
            {
                var color = ParseColor(TheElderConfig.RockThrowStripeGlowColor.Value, "Elder:돌던지기줄무늬");
                // Unity's Color times float scales all four channels, e.g. (1, 0.5, 0, 1) times 2
                // gives (2, 1, 0, 2). Alpha is therefore reset to 1 afterwards.
                color *= TheElderConfig.RockThrowStripeGlowIntensity.Value;
                color.a = 1f;
                // The scaled colour goes into _EmissionColor, while the bark step below writes its
                // unscaled colour into _Color.
                BossPartTintHint.Apply(c.gameObject, "stripe", ElderRendererFilter, "_EmissionColor", color,
                    $"Elder:돌던지기줄무늬");
                BossTransformVFX.TriggerOnce(c, "elder_transform_rock", BossTransformVFX.PlayElderRockTransform);
            }

            if (TheElderConfig.TreeSpawnBarkColorEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "elder_treespawn", hp, TheElderConfig.TreeSpawnHealthThreshold.Value))
            {
                var color = ParseColor(TheElderConfig.TreeSpawnBarkColor.Value, "Elder:나무소환몸통");
                BossPartTintHint.Apply(c.gameObject, "bark", ElderRendererFilter, "_Color", color,
                    $"Elder:나무소환몸통");
                BossTransformVFX.TriggerOnce(c, "elder_transform_tree", BossTransformVFX.PlayElderTreeTransform);
            }
        }

        /// <summary>
        /// Moder is matched by the "Dragon" prefab name, but its renderers are found by this
        /// different name.
        /// </summary>
        private const string ModerRendererFilter = "DragonQueen";

        private static void HandleModer(Character c)
        {
            float hp = HpPct(c);

            if (ModerConfig.AirBreathFurColorEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "moder_airbreath", hp, ModerConfig.AirBreathHPThreshold.Value))
            {
                var color = ParseColor(ModerConfig.AirBreathFurColor.Value, "Moder:공중브레스털");
                // Only texture areas brighter than the configured brightness threshold are
                // recoloured; BossFurTextureRecolor holds the pixel mapping.
                BossFurTextureRecolor.Apply(c.gameObject, "fur", ModerRendererFilter, color,
                    ModerConfig.AirBreathFurBrightnessThreshold.Value, ModerConfig.AirBreathFurColorIntensity.Value,
                    $"Moder:공중브레스털");
                BossTransformVFX.TriggerOnce(c, "moder_transform_airbreath", BossTransformVFX.PlayModerTransform);
            }

            if (ModerConfig.FearHornGlowEnabled.Value &&
                HPThresholdLatchState.HasReached(c, "moder_fear", hp, ModerConfig.FearHPThreshold.Value))
            {
                var color = ParseColor(ModerConfig.FearHornGlowColor.Value, "Moder:피어뿔발광");
                BossSparcsLightningEffect.ApplyClonedHornGlow(c.gameObject, color,
                    ModerConfig.FearHornGlowIntensity.Value,
                    ModerConfig.FearHornGlowScale.Value, $"Moder:피어뿔발광");
                BossTransformVFX.TriggerOnce(c, "moder_transform_fear", BossTransformVFX.PlayModerTransform);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossAbilityVisualDeathCleanupPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (__instance == null) return;
            string prefab = Utils.GetPrefabName(__instance.gameObject);
            // These are the same three prefab names that Tick dispatches; any other character's
            // death returns early.
            if (prefab != "Eikthyr" && prefab != "gd_king" && prefab != "Dragon") return;

            // BossFurTextureRecolor keys its cache by this GameObject's instance ID, so the same
            // object that was passed to Apply must be passed here.
            BossPartTintHint.ForgetCache(__instance.gameObject);
            BossFurTextureRecolor.ForgetCache(__instance.gameObject);
            BossSparcsLightningEffect.Cleanup(__instance.gameObject);
            EikthyrHornGlowMesh.Cleanup(__instance.gameObject);
        }
    }
}
