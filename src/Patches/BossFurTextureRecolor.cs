/*
 * Recolours the bright parts of a boss renderer's main texture with a target colour, once per boss
 * object and key. Apply calls GetOrCreate, which finds the first child renderer whose name
 * contains the filter. GetOrCreate reads that renderer's main texture through a temporary render
 * texture, builds a recoloured copy and a material instance, and caches the result in s_state.
 * Apply then assigns that material to the renderer once. ForgetCache destroys the created texture
 * and material and drops the entries for an object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace bossadd.Patches
{
    internal static class BossFurTextureRecolor
    {
        public static void Apply(GameObject root, string key, string rendererNameFilter, Color targetColor,
            float brightnessThreshold, float intensity, string logTag)
        {
            if (root == null) return;

            var state = GetOrCreate(root, key, rendererNameFilter, targetColor, brightnessThreshold, intensity, logTag);
            // A failed lookup is cached as well, so a missing renderer or texture is logged once
            // and not searched again. Applied stops the material from being reassigned on later
            // calls.
            if (!state.Found || state.Applied) return;

            // Assigning .material puts the prepared instance on this renderer, and the shared
            // original material is not modified.
            state.Renderer.material = state.InstanceMat;
            state.Applied = true;
            Plugin.Log.LogInfo(
                $"[{logTag}] '{root.name}' 렌더러 '{state.Renderer.name}' — 재착색 텍스처 적용 완료.");
        }

        public static void ForgetCache(GameObject root)
        {
            if (root == null) return;
            int id = root.GetInstanceID();
            var keysToRemove = new List<(int, string)>();
            // Keys are gathered first because removing from a Dictionary while enumerating its
            // Keys throws.
            foreach (var key in s_state.Keys) if (key.Item1 == id) keysToRemove.Add(key);
            foreach (var key in keysToRemove)
            {
                if (s_state.TryGetValue(key, out var state))
                {
                    if (state.Modified != null) UnityEngine.Object.Destroy(state.Modified);
                    if (state.InstanceMat != null) UnityEngine.Object.Destroy(state.InstanceMat);
                }
                s_state.Remove(key);
            }
        }

        private static State GetOrCreate(GameObject root, string key, string rendererNameFilter, Color targetColor,
            float brightnessThreshold, float intensity, string logTag)
        {
            var cacheKey = (root.GetInstanceID(), key);
            // Colour, threshold and intensity only matter on the first call for a given object and
            // key. Later calls return the cached result even if their arguments differ.
            if (s_state.TryGetValue(cacheKey, out var existing)) return existing;

            var state = new State();

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            Renderer target = null;
            for (int i = 0; i < renderers.Length; i++)
            {
                // This is a case-insensitive substring match that includes inactive children, and
                // the first match in GetComponentsInChildren order wins.
                if (renderers[i].name.IndexOf(rendererNameFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                target = renderers[i];
                break;
            }

            if (target == null)
            {
                Plugin.Log.LogWarning(
                    $"[{logTag}] '{root.name}' 하위에서 이름에 '{rendererNameFilter}' 포함된 렌더러를 찾지 못함 — 재착색 생략.");
                state.Found = false;
                s_state[cacheKey] = state;
                return state;
            }

            var original = target.sharedMaterial;
            Texture2D src = null;
            string propName = null;
            if (original != null)
            {
                for (int p = 0; p < MainTexProps.Length; p++)
                {
                    if (!original.HasProperty(MainTexProps[p])) continue;
                    // Only Texture2D values are accepted. A property holding another texture type
                    // is skipped and the next name is tried.
                    if (original.GetTexture(MainTexProps[p]) is not Texture2D tex) continue;
                    src = tex;
                    propName = MainTexProps[p];
                    break;
                }
            }

            if (src == null)
            {
                Plugin.Log.LogWarning(
                    $"[{logTag}] 렌더러 '{target.name}'(머티리얼 '{original?.name ?? "null"}')에서 메인 텍스처" +
                    $"({string.Join("/", MainTexProps)})를 찾지 못함 — 재착색 생략.");
                state.Found = false;
                s_state[cacheKey] = state;
                return state;
            }

            var modified = RecolorBrightRegions(src, targetColor, brightnessThreshold, intensity);

            // Copying the original material keeps all its other settings; only the found texture
            // property is pointed at the recoloured copy.
            var instance = new Material(original);
            instance.SetTexture(propName, modified);
            instance.name = original.name + "_BossAddRecolor";

            state.Renderer = target;
            state.OriginalShared = original;
            state.InstanceMat = instance;
            state.Modified = modified;
            state.Found = true;
            s_state[cacheKey] = state;

            Plugin.Log.LogInfo(
                $"[{logTag}] '{root.name}' 렌더러 '{target.name}' 텍스처 '{src.name}'" +
                $"({src.width}x{src.height}, 프로퍼티 '{propName}') 읽기 완료 — 휘도≥{brightnessThreshold:F2} 영역 재착색.");
            return state;
        }

        /// <summary>
        /// Texture property names are tried in this order, and the first one that exists and holds
        /// a Texture2D is used.
        /// </summary>
        private static readonly string[] MainTexProps = { "_MainTex", "_BaseColorMap", "_BaseMap" };

        private static Texture2D RecolorBrightRegions(Texture2D src, Color targetColor, float brightnessThreshold,
            float intensity)
        {
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            // Blitting into a temporary render texture and reading it back with ReadPixels yields
            // CPU-side pixels even when the source texture is not marked readable.
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var readback = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            // The previously active render texture is restored before the temporary one is
            // released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color.RGBToHSV(targetColor, out float th, out float ts, out float tv);
            // Saturation is the target colour's saturation scaled by intensity and clamped to
            // 0..1, e.g. 0.5 at intensity 1.5 gives 0.75.
            float sat = Mathf.Clamp01(ts * intensity);

            var pixels = readback.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // These are Rec. 601 luma weights. Pixels darker than the threshold keep their
                // original colour.
                float lum = c.r * 0.299f + c.g * 0.587f + c.b * 0.114f;
                if (lum < brightnessThreshold) continue;

                float reveal = Mathf.InverseLerp(brightnessThreshold, 1f, Mathf.Clamp01(lum));
                // Some shading is preserved. With threshold 0.6, a pixel of luma 0.8 gives reveal
                // 0.5 and value lerp(0.65*tv, tv, 0.5) = 0.825*tv, while luma 1 gives the full tv.
                float value = Mathf.Clamp01(Mathf.Lerp(tv * 0.65f, tv, reveal));
                var rgb = Color.HSVToRGB(th, sat, value);
                // Hue and saturation come from the target colour, and the source pixel's alpha is
                // kept.
                pixels[i] = new Color(rgb.r, rgb.g, rgb.b, c.a);
            }
            readback.SetPixels(pixels);
            readback.Apply();
            readback.name = src.name + "_BossAddRecolor";
            return readback;
        }

        private static readonly Dictionary<(int, string), State> s_state =
            new Dictionary<(int, string), State>();

        /// <summary>
        /// Holds, per object and key, the renderer found, the created material and texture that
        /// ForgetCache destroys, and whether the lookup succeeded and the material was applied.
        /// </summary>
        private sealed class State
        {
            public Renderer Renderer;
            public Material OriginalShared;
            public Material InstanceMat;
            public Texture2D Modified;
            public bool Found;
            public bool Applied;
        }
    }
}
