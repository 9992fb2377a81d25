/*
 * Tints the boss's emissive renderers, lights and particle systems with a hint color and later
 * puts their original colors back. The first Apply for a boss walks its child hierarchy once and
 * records each usable element with its original color in a cache keyed by instance ID. Later Apply
 * and Restore calls reuse that list. Restore does nothing unless a tint is currently applied.
 * ForgetCache drops the entry, so the next Apply searches the hierarchy again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 보스의 발광 부분(렌더러·조명·파티클)을 정답 머리와 같은 색으로 물들이는 힌트.
    /// 발광 요소 탐색은 보스마다 1회만 하고 원본 색을 캐시해 두었다가 복원에 쓴다.
    /// </summary>
    internal static class YagluthHeadColorHint
    {
        // 보스별 탐색 결과와 원본 색
        private sealed class HintState
        {
            /// <summary>
            /// Applied and AppliedColor let Apply skip a repeat call with the same color, and let
            /// Restore skip when nothing is tinted.
            /// </summary>
            public bool Applied;
            public Color AppliedColor;

            // 렌더러, 색 속성 이름, 원본 색
            public readonly List<(Renderer r, string prop, Color orig)> Renderers =
                new List<(Renderer, string, Color)>();

            // 조명과 원본 색
            public readonly List<(Light l, Color orig)> Lights = new List<(Light, Color)>();

            // 파티클과 원본 StartColor
            public readonly List<(ParticleSystem ps, Color orig)> Particles =
                new List<(ParticleSystem, Color)>();
        }

        private const string EmissionProp = "_EmissionColor";
        private const string GlowPropAlt  = "_GlowColor";

        // 보스 InstanceID별 상태
        private static readonly Dictionary<int, HintState> s_state =
            new Dictionary<int, HintState>();

        // 힌트 색 적용. 같은 색이 이미 적용돼 있으면 아무것도 하지 않음.
        public static void Apply(GameObject root, Color color)
        {
            if (root == null) return;

            HintState st = GetOrDiscover(root);
            // A repeat call with the same color costs only the cache lookup and one color
            // comparison.
            if (st.Applied && st.AppliedColor == color) return;

            // ① 렌더러
            foreach (var (renderer, prop, _) in st.Renderers)
            {
                // Cached components may have been destroyed since discovery, and Unity's null
                // check skips them.
                if (renderer == null) continue;
                // A property block overrides the color per renderer without editing the shared
                // material, so other objects using that material keep their look. Reading the
                // existing block first preserves any other overrides already set on the renderer.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor(prop, color);
                renderer.SetPropertyBlock(block);
            }

            // ② 조명
            foreach (var (light, _) in st.Lights)
            {
                if (light == null) continue;
                light.color = color;
            }

            // ③ 파티클
            foreach (var (ps, _) in st.Particles)
            {
                if (ps == null) continue;
                // The main module is a struct accessor, and assigning startColor through the local
                // still changes the particle system. Only newly emitted particles take the new
                // color.
                var main = ps.main;
                main.startColor = color;
            }

            st.Applied      = true;
            st.AppliedColor = color;
        }

        // 캐시된 원본 색으로 복원
        public static void Restore(GameObject root)
        {
            if (root == null) return;
            // Restore never triggers discovery, so a boss that was never tinted has no entry and
            // nothing to undo.
            if (!s_state.TryGetValue(root.GetInstanceID(), out var st)) return;
            if (!st.Applied) return;

            foreach (var (renderer, prop, orig) in st.Renderers)
            {
                if (renderer == null) continue;
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor(prop, orig);
                renderer.SetPropertyBlock(block);
            }
            foreach (var (light, orig) in st.Lights)
            {
                if (light == null) continue;
                light.color = orig;
            }
            foreach (var (ps, orig) in st.Particles)
            {
                if (ps == null) continue;
                var main = ps.main;
                main.startColor = orig;
            }
            // Clearing Applied lets the next Apply tint again, even with the same color.
            st.Applied = false;
        }

        // 캐시 삭제
        public static void ForgetCache(GameObject root)
        {
            // The next discovery reads the current light and particle colors as originals. Restore
            // should therefore run before this while a tint is applied.
            if (root != null) s_state.Remove(root.GetInstanceID());
        }

        // 캐시가 없으면 발광 요소를 탐색해 원본 색과 함께 기록한다.
        private static HintState GetOrDiscover(GameObject root)
        {
            int id = root.GetInstanceID();
            if (s_state.TryGetValue(id, out var existing)) return existing;

            HintState st = new HintState();

            List<string> details = new List<string>();

            // 다른 이펙트로 보여 제외한 개수
            int fxExcluded = 0;
            // Passing true also collects inactive children, so elements that are disabled at
            // discovery are recorded too.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (IsLikelyForeignEffect(r.gameObject.name)) { fxExcluded++; continue; }

                Material m = r.sharedMaterial;
                if (m == null) continue;
                // _EmissionColor wins when a material has both properties. Materials with neither
                // property are left out.
                string prop = m.HasProperty(EmissionProp) ? EmissionProp
                            : m.HasProperty(GlowPropAlt)  ? GlowPropAlt : null;
                if (prop == null) continue;
                // The original color comes from sharedMaterial, so any property-block tint does
                // not leak into it.
                st.Renderers.Add((r, prop, m.GetColor(prop)));
                details.Add($"{r.name}[{prop}]");
            }

            foreach (Light l in root.GetComponentsInChildren<Light>(true))
            {
                if (IsLikelyForeignEffect(l.gameObject.name)) { fxExcluded++; continue; }
                st.Lights.Add((l, l.color));
                details.Add($"Light:{l.name}");
            }

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (IsLikelyForeignEffect(ps.gameObject.name)) { fxExcluded++; continue; }
                st.Particles.Add((ps, ps.main.startColor.color));
                details.Add($"Particle:{ps.name}");
            }

            // The entry is cached even when every list is empty, so a boss with no glowing parts
            // is searched only once.
            s_state[id] = st;

            Plugin.Log.LogInfo(
                $"[GoblinKing:머리패턴] '{root.name}' 발광 요소 탐색 완료 — " +
                $"렌더러 {st.Renderers.Count}개/라이트 {st.Lights.Count}개/파티클 {st.Particles.Count}개" +
                (fxExcluded > 0 ? $"(타 이펙트로 추정돼 제외한 {fxExcluded}개 별도)" : "") +
                $": {(details.Count > 0 ? string.Join(", ", details) : "(없음 — 색 힌트가 시각적으로 드러나지 않을 수 있음)")}");

            return st;
        }

        /// <summary>
        /// 이름으로 보아 보스 본체가 아닌 다른 이펙트(fx_·torch·flame·spark)인지 판정.
        /// </summary>
        private static bool IsLikelyForeignEffect(string name)
        {
            // Names are lower-cased before matching. "FX_Smoke" matches the prefix, and
            // "BigFlameGlow" matches "flame" anywhere in the name.
            string n = name.ToLowerInvariant();
            return n.StartsWith("fx_") || n.Contains("torch") || n.Contains("flame") || n.Contains("spark");
        }
    }
}
