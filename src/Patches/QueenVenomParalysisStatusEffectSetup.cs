/*
 * Creates and registers a custom venom paralysis status effect in ObjectDB by postfixing both
 * ObjectDB.Awake and ObjectDB.CopyOtherDB. The effect is built once and kept in Instance. Later
 * runs only add it back if the database's status effect list no longer contains it. Its icon is
 * borrowed from an existing status effect named in config. Its name and texts are fixed in Korean
 * or English when it is created.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace bossadd.Patches
{
    [HarmonyPatch]
    internal static class QueenVenomParalysisStatusEffectSetup
    {
        internal static SE_BossAddVenomParalysis Instance { get; private set; }

        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ObjectDB), "Awake");
            yield return AccessTools.Method(typeof(ObjectDB), "CopyOtherDB");
        }

        [HarmonyPostfix]
        public static void Postfix(ObjectDB __instance)
        {
            if (!QueenVenomParalysisConfig.Enabled.Value) return;

            // Reusing Instance keeps a single ScriptableObject across both patched methods and
            // repeated runs.
            if (Instance != null)
            {
                if (!__instance.m_StatusEffects.Contains(Instance))
                {
                    __instance.m_StatusEffects.Add(Instance);
                    DevLog.Info("[퀸극독마비] ObjectDB.m_StatusEffects에서 유실돼 재등록함.");
                }
                return;
            }

            string iconFrom = QueenVenomParalysisConfig.IconFrom.Value;
            if (string.IsNullOrEmpty(iconFrom)) iconFrom = "Tared";

            // The lookup uses the stable hash of the name. The config name defaults to Tared and
            // falls back to Poison.
            StatusEffect iconSource = __instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(iconFrom));
            bool usedFallback = false;
            if (iconSource == null)
            {
                iconSource = __instance.GetStatusEffect(StringExtensionMethods.GetStableHashCode(FallbackIconEffect));
                usedFallback = true;
            }
            // With no icon source and no ZNetScene yet, nothing is created and Instance stays
            // null, so a later call can try again. Otherwise the effect is created, even without
            // an icon.
            if (iconSource == null && ZNetScene.instance == null)
                return;

            var se = ScriptableObject.CreateInstance<SE_BossAddVenomParalysis>();
            se.name = "BossAddVenomParalysis";
            // DontDestroyOnLoad keeps the asset alive across scene loads, so Instance stays valid.
            UnityEngine.Object.DontDestroyOnLoad(se);

            // Sets the private m_nameHash field to zero through reflection. The null-conditional
            // call skips this if the field was not found.
            s_nameHashField?.SetValue(se, 0);

            bool isKo = LocalizationManager.IsKorean;
            se.m_icon = iconSource?.m_icon;
            se.m_name = isKo ? "극독마비" : "Venom Paralysis";
            se.m_tooltip = isKo
                ? "퀸의 물기에 당해 전신이 마비됐습니다. 아무 행동도 할 수 없습니다(시점 회전만 가능)."
                : "Bitten by the Queen, your whole body is paralyzed. You cannot act at all (camera look is still free).";
            se.m_startMessage = isKo ? "극독마비!" : "Venom Paralysis!";
            se.m_startMessageType = MessageHud.MessageType.Center;
            // The duration comes from config, with a minimum of 0.1 seconds.
            se.m_ttl = Mathf.Max(0.1f, QueenVenomParalysisConfig.Duration.Value);

            __instance.m_StatusEffects.Add(se);
            Instance = se;

            Plugin.Log.LogInfo(
                $"[퀸극독마비] 상태이상 등록 완료 — hash={se.NameHash()}, ttl={se.m_ttl:F1}s, " +
                $"아이콘 출처={(usedFallback ? $"'{iconFrom}' 없음 → '{FallbackIconEffect}'로 대체" : $"'{iconFrom}'")}, " +
                $"icon={(se.m_icon != null ? se.m_icon.name : "없음")}.");
        }

        private const string FallbackIconEffect = "Poison";
        private static readonly FieldInfo s_nameHashField = AccessTools.Field(typeof(StatusEffect), "m_nameHash");
    }
}
