/*
 * After Localization.SetupLanguage, registers the three curse text keys in the current language.
 * It uses Korean strings when the language is exactly "Korean" and English for any other value.
 * The Localization type and its AddWord method are found by name at load; when AddWord is missing,
 * the postfix does nothing.
 */
using bossadd;
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    // 한국어/English name/tooltip/message aliases for the new Yagluth status effect.
    // Localization.SetupLanguage 이후 AddWord로 현재 언어의 문구를 등록한다.
    [HarmonyPatch]
    internal static class YagluthCurseLocalizationPatch
    {
        private static readonly Type s_locType = AccessTools.TypeByName("Localization");
        private static readonly MethodInfo s_addWord = s_locType != null
            ? AccessTools.Method(s_locType, "AddWord", new[] { typeof(string), typeof(string) })
            : null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // Target is the one-string overload of SetupLanguage; null is returned when the
            // Localization type was not found.
            return s_locType != null ? AccessTools.Method(s_locType, "SetupLanguage", new[] { typeof(string) }) : null;
        }

        [HarmonyPostfix]
        public static void Postfix(object __instance, string language)
        {
            if (s_addWord == null)
                return;

            // Exact string compare, so any other language name falls back to English.
            bool isKorean = language == "Korean";
            string name = isKorean ? "탈력" : "Enervated";
            string desc = isKorean
                ? "야글루스의 저주에 맞아 탈력 상태가 되었습니다. 온몸에 힘이 빠져 달리지 못하고 천천히 걸을 수밖에 없습니다."
                : "Struck by Yagluth's curse, you are enervated. Your strength drains away — you cannot run and can only walk slowly.";
            string startMsg = isKorean
                ? "야글루스의 저주로 몸에 힘이 들어가지 않습니다"
                : "Yagluth's curse drains the strength from your body";

            // Keys are registered without the "$" that the status effect fields put in front of
            // them; AddWord is an instance method, so __instance is the call target.
            s_addWord.Invoke(__instance, new object[] { YagluthCurseStatusEffectSetup.NameLocKey, name });
            s_addWord.Invoke(__instance, new object[] { YagluthCurseStatusEffectSetup.TooltipLocKey, desc });
            s_addWord.Invoke(__instance, new object[] { YagluthCurseStatusEffectSetup.StartMessageLocKey, startMsg });
        }
    }
}
