using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 산성 웅덩이의 화면 표시용 상태이상 셋업.
    /// ObjectDB.Awake / CopyOtherDB 후위에서 HUD 표시용 StatusEffect를 1회 만들어 등록하고,
    /// 이후 호출에서 등록이 유실되었으면 다시 등록한다.
    /// 값·데미지 경로에는 개입하지 않는다.
    /// </summary>
    [HarmonyPatch]
    internal static class QueenAcidPoolMarkEffectSetup
    {
        /// <summary>
        /// HUD 표시용 전용 상태이상. 1회 생성 후 재사용.
        /// </summary>
        internal static StatusEffect Instance { get; private set; }

        /// <summary>
        /// 아이콘을 빌려올 원본 상태이상 이름.
        /// </summary>
        private const string SourceIconEffect = "Slimed";

        /// <summary>
        /// The status effect lifetime in seconds; whatever applies the mark has to refresh it to
        /// keep it showing.
        /// </summary>
        private const float MarkTtl = 1.5f;
        /// <summary>
        /// m_nameHash is a private cached hash. Setting it to 0 makes NameHash recompute from the
        /// new name.
        /// </summary>
        private static readonly FieldInfo s_nameHashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");

        [HarmonyTargetMethods]
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // Both hooks are patched because CopyOtherDB fills ObjectDB's lists again, which can
            // drop entries that were added earlier.
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!QueenAdditionsConfig.AcidPoolEnabled.Value) return;

            // The single instance is reused across ObjectDB instances, so each one points to the
            // same effect object.
            if (Instance != null)
            {
                // 이미 생성된 엔트리가 ObjectDB에서 유실되었으면 재등록
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    DevLog.Info("[퀸산성웅덩이] '" + Instance.m_name + "' 이 ObjectDB.m_StatusEffects에서 유실돼 재등록함.");
                }
                return;
            }

            // 원본이 없고 ZNetScene도 아직 없으면 다음 호출에서 재시도
            StatusEffect source = __instance.GetStatusEffect(SourceIconEffect.GetStableHashCode());
            // Until ZNetScene exists, a missing source is treated as not loaded yet. After that,
            // the effect is created with no icon.
            if (source == null && ZNetScene.instance == null)
                return;

            StatusEffect eff = ScriptableObject.CreateInstance<StatusEffect>();
            eff.name = "BossAddAcidPoolMark";
            // Kept alive across scene loads, because the cached instance outlives each ObjectDB.
            UnityEngine.Object.DontDestroyOnLoad(eff);
            // Resets the cached hash so it is recomputed from the m_name set below.
            s_nameHashField?.SetValue(eff, 0);
            eff.m_icon = source != null ? source.m_icon : null;
            string configuredName = QueenAdditionsConfig.AcidPoolStatusEffectName.Value;
            // An empty configured name falls back to the localized default.
            eff.m_name = !string.IsNullOrEmpty(configuredName) ? configuredName : (LocalizationManager.IsKorean ? "산성 웅덩이" : "Acid Pool");
            eff.m_ttl = MarkTtl;
            __instance.m_StatusEffects.Add(eff);
            Instance = eff;
            Plugin.Log.LogInfo($"[퀸산성웅덩이] 표시용 상태이상 '{eff.m_name}' 등록 완료 " +
                               $"(hash={eff.NameHash()}, ttl={eff.m_ttl:F1}s, " +
                               $"icon={(eff.m_icon != null ? eff.m_icon.name : "없음(원본 미발견)")})."
            );
        }
    }
}
