/*
 * Recolors a character and turns on a shader noise glow through per-renderer
 * MaterialPropertyBlocks. Apply reuses one cached block per character. Clear strips every renderer
 * override and drops the cache entry. Two helpers list renderer names and parse hex colors,
 * falling back to white.
 */
namespace bossadd
{
    using System.Collections.Generic;
    using UnityEngine;

    internal static class CreatureColorGlow
    {
        /// <summary>
        /// One reused block per character; entries are removed only through Clear.
        /// </summary>
        private static readonly Dictionary<Character, MaterialPropertyBlock> s_blocks =
            new Dictionary<Character, MaterialPropertyBlock>();

        public static void Apply(Character c, Color baseColor, float glowIntensity)
        {
            if (c == null)
            {
                return;
            }
            // Emission is the base color scaled by the intensity, clamped at zero. For example,
            // (1, 0.5, 0) at intensity 2 gives (2, 1, 0), with alpha kept.
            float k = Mathf.Max(0f, glowIntensity);
            Color emission = new Color(baseColor.r * k, baseColor.g * k, baseColor.b * k, baseColor.a);

            if (!s_blocks.TryGetValue(c, out MaterialPropertyBlock block))
            {
                block = new MaterialPropertyBlock();
                s_blocks[c] = block;
            }

            // Includes inactive children, so hidden parts are tinted too.
            Renderer[] rs = c.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                // Reading each renderer's own block first keeps its other overrides; only the
                // three properties below are replaced.
                r.GetPropertyBlock(block);
                block.SetColor("_Color", baseColor);
                block.SetColor("_NoiseGlowColor", emission);
                block.SetFloat("_NoiseGlowEnabled", 1f);
                r.SetPropertyBlock(block);
            }
        }

        public static void Clear(Character c)
        {
            if (c == null)
            {
                return;
            }
            Renderer[] rs = c.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                // Passing null removes every override on the renderer, including any set by other
                // code.
                r.SetPropertyBlock(null);
            }
            s_blocks.Remove(c);
        }

        public static List<string> GetRendererNames(Character c)
        {
            var names = new List<string>();
            if (c == null)
            {
                return names;
            }
            Renderer[] rs = c.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in rs)
            {
                names.Add(r.name);
            }
            return names;
        }

        public static Color ParseColor(string hex, string logTag)
        {
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                Plugin.Log.LogWarning($"[{logTag}] 색상 '{hex}' 파싱 실패 — 흰색으로 대체.");
                color = Color.white;
            }
            return color;
        }
    }
}
