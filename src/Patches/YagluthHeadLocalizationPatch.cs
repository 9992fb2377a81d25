/*
 * After the game sets up a language, registers a display name for the head's localization key. The
 * Localization type, SetupLanguage and AddWord are found by name through reflection. If AddWord is
 * not found, the postfix returns without registering anything.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace bossadd.Patches
{
    // Harmony 패치
    //
    // Localization.SetupLanguage 뒤에 머리 이름 번역 키를 등록한다.
    // Localization 타입과 AddWord는 리플렉션으로 찾는다.
    [HarmonyPatch]
    internal static class YagluthHeadLocalizationPatch
    {
        internal const string NameLocKey        = "bossadd_yagluth_head_name"; // 머리 이름 키

        private static readonly Type s_locType = AccessTools.TypeByName("Localization");
        private static readonly MethodInfo s_addWord = s_locType != null
            ? AccessTools.Method(s_locType, "AddWord", new Type[] { typeof(string), typeof(string) })
            : null;

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return s_locType != null
                ? AccessTools.Method(s_locType, "SetupLanguage", new Type[] { typeof(string) })
                : null;
        }

        // 언어 설정 후 머리 이름 등록
        [HarmonyPostfix]
        public static void Postfix(object __instance, string language)
        {
            if (s_addWord == null) return;
            // Only the exact language name "Korean" gets the Korean text; every other language
            // gets the English one.
            string text = (language == "Korean") ? "야글루스의 시선" : "Gaze of Yagluth";
            // The word is added to the instance that just loaded its language, so the lookup uses
            // this text afterward.
            s_addWord.Invoke(__instance, new object[] { NameLocKey, text });
        }
    }
}
