using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches;

/// <summary>
/// Registers the "발등 관통" (Pierced Foot) status effect that every thorn hit of <see cref="QueenThornFrenzy"/> carries:
/// a slow of <see cref="QueenThornFrenzyConfig.PierceFootSlowMultiplier"/> for
/// <see cref="QueenThornFrenzyConfig.PierceFootDuration"/> seconds. Its hash is also the marker that
/// <see cref="QueenThornFrenzyJumpDodgePatch"/> looks for.
/// </summary>
[HarmonyPatch]
internal static class QueenThornFrenzyPierceFootStatusEffectSetup
{
    /// <summary>
    /// NameHash hashes the object name, which stays the same in every language, unlike the display name.
    /// </summary>
    private const string EffectObjectName = "BossAddQueenPierceFoot";
    /// <summary>Only this effect's icon is borrowed, so the slow shows on the HUD.</summary>
    private const string SourceIconEffect = "Tared";

    private static readonly FieldInfo s_nameHashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");

    internal static StatusEffect Instance { get; private set; }

    /// <summary>
    /// CopyOtherDB fills ObjectDB's lists again, which can drop the entry added at Awake, so both are patched.
    /// </summary>
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
    }

    [HarmonyPostfix]
    public static void Postfix(ObjectDB __instance)
    {
        // While disabled, Instance stays null and the thorn hits carry no status effect.
        if (!QueenThornFrenzyConfig.Enabled.Value) return;

        if (Instance != null)
        {
            if (!__instance.m_StatusEffects.Contains(Instance))
            {
                __instance.m_StatusEffects.Add(Instance);
                DevLog.Info($"[퀸가시난무] '{Instance.m_name}' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함.");
            }
            return;
        }

        // Until ZNetScene exists, a missing icon source is treated as not loaded yet; after that the effect is
        // built without an icon.
        StatusEffect source = __instance.GetStatusEffect(SourceIconEffect.GetStableHashCode());
        if (source == null && ZNetScene.instance == null) return;

        SE_Stats eff = ScriptableObject.CreateInstance<SE_Stats>();
        eff.name = EffectObjectName;
        // Kept alive across scene loads, because the static Instance outlives each ObjectDB.
        Object.DontDestroyOnLoad(eff);
        // Resets the cached hash so it is recomputed from the name set above.
        s_nameHashField?.SetValue(eff, 0);
        eff.m_icon = source != null ? source.m_icon : null;
        eff.m_name = LocalizationManager.IsKorean ? "발등 관통" : "Pierced Foot";
        // Read once when built; later config changes do not reach this instance.
        eff.m_ttl = QueenThornFrenzyConfig.PierceFootDuration.Value;
        // Stored as the change in speed: a multiplier of 0.5 becomes -0.5, which halves the speed.
        eff.m_speedModifier = QueenThornFrenzyConfig.PierceFootSlowMultiplier.Value - 1f;

        __instance.m_StatusEffects.Add(eff);
        Instance = eff;
        Plugin.Log.LogInfo(
            $"[퀸가시난무] 발등 관통 상태이상 '{eff.m_name}' 등록 완료 (hash={eff.NameHash()}, ttl={eff.m_ttl:F1}s, " +
            $"이동속도 x{1f + eff.m_speedModifier:F2}, icon={(eff.m_icon != null ? eff.m_icon.name : "없음(원본 미발견)")}).");
    }
}
