/*
 * Turns a comma-separated list of prefab names with optional weights into a table, then picks one
 * name at random with chance in proportion to weight. Parse drops names the current ZNetScene
 * cannot resolve, warning once per tag and name.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// 가중치 확률표("A:3, B:1" 형식) 공용 헬퍼.
    /// 존재하지 않는 프리팹은 무시하고 세션당 1회만 경고.
    /// </summary>
    internal static class WeightedPrefabTable
    {
        private static readonly HashSet<string> s_warnedMissing = new HashSet<string>();

        public static List<(string prefab, float weight)> Parse(string raw, string logTag)
        {
            var result = new List<(string, float)>();
            if (string.IsNullOrEmpty(raw)) return result;

            var invariant = CultureInfo.InvariantCulture;
            foreach (var entry in raw.Split(','))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;

                string[] parts = trimmed.Split(':');
                string prefab = parts[0].Trim();
                if (prefab.Length == 0) continue;

                float weight = 1f;
                // Missing, unparsable or non-positive weights become 1; e.g. "B:abc" and "C:-2"
                // both weigh 1, and in "A:3:x" only the 3 is read.
                if (parts.Length > 1 && float.TryParse(parts[1].Trim(), NumberStyles.Float, invariant, out float parsedW) && parsedW > 0f)
                    weight = parsedW;

                // With no ZNetScene instance the lookup yields null, so every entry is dropped.
                if (ZNetScene.instance?.GetPrefab(prefab) == null)
                {
                    if (s_warnedMissing.Add($"{logTag}:{prefab}"))
                        Plugin.Log.LogWarning($"[{logTag}] 확률표 프리팹 '{prefab}'을 찾을 수 없어 무시(세션당 1회만 경고).");
                    continue;
                }

                result.Add((prefab, weight));
            }
            return result;
        }

        public static string Pick(List<(string prefab, float weight)> table)
        {
            if (table.Count == 0) return null;
            float total = 0f;
            foreach (var entry in table)
                total += entry.weight;
            if (total <= 0f) return table[0].prefab;

            // For A:3, B:1 the total is 4; r up to 3 returns A, above returns B, about 75% and
            // 25%.
            float r = Random.Range(0f, total);
            float acc = 0f;
            foreach (var entry in table)
            {
                acc += entry.weight;
                if (r <= acc) return entry.prefab;
            }
            return table[table.Count - 1].prefab;
        }
    }
}
