/*
 * Loads the description strings for the game's chosen language from a JSON file embedded in the
 * assembly and serves them by key. It remembers each key that had no entry, so all of them can be
 * reported once after config binding.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace bossadd
{
    public static class LocalizationManager
    {
        public static bool IsKorean { get; private set; }

        public static void Init()
        {
            // Only the exact value "Korean" selects the ko file. Every other language, or no
            // stored value, uses en.
            string lang = PlayerPrefs.GetString("language", "English");
            IsKorean = lang == "Korean";

            string suffix = IsKorean ? "ko" : "en";
            var asm = Assembly.GetExecutingAssembly();
            string resourceName = "bossadd.Shared.Localization." + suffix + ".json";
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Plugin.Log?.LogWarning($"[BossAdd] Localization resource not found: {resourceName}");
                    // When the resource is missing, the previous table stays in place, so Desc
                    // falls back to returning raw keys.
                    return;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    _strings = ParseJson(reader.ReadToEnd());
                }
            }

            Plugin.Log?.LogInfo($"[BossAdd] Localization loaded: {suffix} ({_strings.Count} keys)");
        }

        public static string Desc(string key)
        {
            if (_strings.TryGetValue(key, out string value)) return value;
            // Missing keys go into a set, so a key requested many times is reported only once.
            _missingDescKeys.Add(key);
            return key;
        }

        /// <summary>ConfigFile 바인딩이 전부 끝난 시점에 한 번 호출. 누락된 Desc 키를 조용히 삼키면
        /// 설정화면에 키 원문이 그대로 노출되는데도 아무 단서가 남지 않으므로 한 줄로 요약함.</summary>
        public static void WarnMissingDescriptions()
        {
            if (_missingDescKeys.Count == 0) return;
            Plugin.Log.LogWarning($"[BossAdd:설정화면] 설명(Desc) 번역 누락 {_missingDescKeys.Count}건 — " +
                $"{string.Join(", ", _missingDescKeys)} (마우스 설명이 키 원문으로 표시됨)");
        }

        // 중첩 없는 "키": "문자열" 쌍만 다루므로 단순 정규식 파싱으로 충분
        static Dictionary<string, string> ParseJson(string json)
        {
            var dict = new Dictionary<string, string>();
            // Matches each "key": "value" pair where both sides are quoted strings, with backslash
            // escapes allowed. Pairs with non-string values are skipped, and a repeated key keeps
            // its last value.
            var matches = Regex.Matches(json, @"""((?:[^""\\]|\\.)*?)""[ \t]*:[ \t]*""((?:[^""\\]|\\.)*?)""");
            foreach (Match m in matches)
                dict[m.Groups[1].Value] = Unescape(m.Groups[2].Value);
            return dict;
        }

        /// <summary>
        /// Turns \n, \t, \" and \\ back into their characters. Other escapes stay as written.
        /// </summary>
        static string Unescape(string s) =>
            s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\"", "\"").Replace("\\\\", "\\");

        static Dictionary<string, string> _strings = new Dictionary<string, string>();
        static readonly HashSet<string> _missingDescKeys = new HashSet<string>();
    }
}
