/*
 * Drives a low-health presentation for queen characters and a paralysis status effect. Tick scans
 * all characters. For each one whose prefab name matches, it updates a per-character active set
 * when the health percentage crosses the configured threshold, calling Activate once on entry and
 * Deactivate on exit or death. Activate recolours and boosts a named drool particle, saving its
 * originals in a DroolState, adds a glow layer and weak light, and spawns a short spit VFX; if the
 * particle is missing it lights a jaw bone instead. Deactivate restores the saved values and
 * destroys the added objects. The status effect keeps the configured emote running on its owning
 * player for a duration from QueenEmoteCatalog, and both static classes hold state that their
 * ResetForSceneUnload methods clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 퀸 체력이 설정 비율 이하일 때 주둥이에 조명을 달고 침 파티클을 변환하고 스피트 VFX를
    /// 터뜨리는 연출 레이어 (마비 효과와 별개). 평상시 퀸에는 아무것도 없다 — 첫 저체력
    /// 프레임에 '활성화 1회', 체력이 회복(드묾)되면 '비활성화 1회'만 작동한다.
    /// </summary>
    internal static class QueenVenomParalysisMouth
    {
        /// <summary>
        /// Compared against Utils.GetPrefabName of each character, so clones of this prefab are
        /// matched by prefab name rather than by instance name.
        /// </summary>
        private const string QueenPrefab = "SeekerQueen";
        private const string SpitHitVfx = "SeekerQueen_spithit";
        /// <summary>
        /// Uniform scale applied to the spawned spit VFX; it is also reused as a multiplier and
        /// floor for light intensities further down.
        /// </summary>
        private const float SpitVfxScale = 0.3f;
        /// <summary>
        /// Child GameObject name searched for when the configured drool particle name is null or
        /// empty.
        /// </summary>
        private const string DefaultDroolParticleName = "flow";
        /// <summary>
        /// Prefab looked up through ZNetScene whose child named GlowSourceChildName supplies the
        /// glow layer's material.
        /// </summary>
        private const string GlowSourcePrefab = "fx_CharredStone_Destruction";
        private const string GlowSourceChildName = "Glow";
        private const float FallbackLightIntensity = 2f;

        /// <summary>침 파티클의 원복용 상태.</summary>
        private sealed class DroolState
        {
            /// <summary>
            /// The particle system that was modified; Deactivate restores it only while this
            /// reference is still alive.
            /// </summary>
            public ParticleSystem Ps;
            public ParticleSystem.MinMaxGradient OriginalStartColor;
            public ParticleSystem.MinMaxCurve OriginalRateOverTime;
            /// <summary>
            /// Captured before renderer.material is read, because that read makes the renderer use
            /// a per-instance copy; putting this back makes the renderer use the shared original
            /// again.
            /// </summary>
            public Material OriginalSharedMaterial;
        }

        /// <summary>
        /// Queens currently in the low-health state; HashSet.Add and Remove return true only on a
        /// real change, which is what limits Activate and Deactivate to one call per transition.
        /// </summary>
        private static readonly HashSet<Character> s_active = new HashSet<Character>();
        /// <summary>
        /// Caches the bone chosen by FindMouthBone per queen so the recursive hierarchy search runs
        /// once per activation cycle.
        /// </summary>
        private static readonly Dictionary<Character, Transform> s_mouthBone = new Dictionary<Character, Transform>(); // 조명 폴백 전용
        private static readonly Dictionary<Character, Light> s_lights = new Dictionary<Character, Light>();
        private static readonly Dictionary<Character, GameObject> s_glowLayers = new Dictionary<Character, GameObject>();
        private static readonly Dictionary<Character, DroolState> s_drool = new Dictionary<Character, DroolState>();
        /// <summary>
        /// Cached result of the glow material lookup, which may be null; paired with
        /// s_glowSourceLookupDone so that a failed lookup is not retried until a scene reset.
        /// </summary>
        private static Material s_glowMaterialSource;
        private static bool s_glowSourceLookupDone;
        private static bool s_boneSearchLogged;
        private static bool s_particleInventoryLogged;
        private static bool s_flowPropertiesLogged;

        /// <summary>
        /// Runs every queen's state check in one pass; it does nothing while the feature is
        /// disabled or before a local player and ZNetScene exist.
        /// </summary>
        public static void Tick()
        {
            if (!QueenVenomParalysisConfig.Enabled.Value) return;
            if (Player.m_localPlayer == null || ZNetScene.instance == null) return;

            // Iterates over a copied list, so the loop is unaffected if the shared character list
            // changes while it runs.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
            {
                if (c == null || Utils.GetPrefabName(c.gameObject) != QueenPrefab)
                {
                    continue;
                }
                // Called before the death check so the one-time diagnostic is written from the
                // first queen seen, dead or alive.
                LogParticleInventoryOnce(c);
                // A dead queen gets Deactivate on every tick while it remains in the list; after
                // the first call the lookups find nothing, so the repeats only remove absent keys.
                if (c.IsDead())
                {
                    Deactivate(c);
                    continue;
                }
                float max = c.GetMaxHealth();
                // The max > 0 guard avoids dividing by zero. Example: health 300 of 1000 is 30%,
                // which is low when the threshold is 30 because the comparison is inclusive.
                bool lowHp = max > 0f && (c.GetHealth() / max) * 100f <= QueenVenomParalysisConfig.HPThreshold.Value;
                // Activate runs only when Add actually inserts the queen, and Deactivate only when
                // Remove actually removes it; a queen that stays on one side of the threshold
                // triggers neither.
                if (lowHp && s_active.Add(c)) Activate(c);
                else if (!lowHp && s_active.Remove(c)) Deactivate(c);
            }
        }

        /// <summary>
        /// 퀸 아래 ParticleSystem 전수 조사 — 이름/부모(뼈)/반복 여부/방출량/시작 색/재질/렌더 모드를
        /// 로그 한 줄로 남기는 진단용.
        /// </summary>
        private static void LogParticleInventoryOnce(Character queen)
        {
            // The flag is set before the work, so this logs at most once per scene reset even if a
            // later step throws.
            if (s_particleInventoryLogged) return;
            s_particleInventoryLogged = true;
            // Passing true includes inactive children, so particle systems that are switched off
            // also appear in the log.
            var all = queen.GetComponentsInChildren<ParticleSystem>(true);
            var parts = new List<string>();
            foreach (var ps in all)
            {
                string path = GetHierarchyPath(ps.transform, queen.transform);
                // A particle system with no parent is labelled as root instead of dereferencing
                // null.
                string bone = ps.transform.parent != null ? ps.transform.parent.name : "(루트)";
                var main = ps.main;
                var emission = ps.emission;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                string matName = "없음";
                if (r != null && r.sharedMaterial != null)
                    matName = r.sharedMaterial.name + "(셰이더=" + (r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "?") + ")";
                parts.Add(string.Format(
                    "'{0}'(뼈={1}, 반복={2}, 방출={3}, ", path, bone, main.loop, DescribeRate(emission.rateOverTime))
                    + "시작색=" + DescribeStartColor(main.startColor) + ", 재질=" + matName
                    + ", 렌더모드=" + (r != null ? r.renderMode.ToString() : "?") + ")");
            }
            Plugin.Log.LogInfo(string.Format("[퀸극독마비] 퀸 ParticleSystem 전수 조사({0}개) — {1}.", all.Length, string.Join(" | ", parts)));
        }

        /// <summary>
        /// Only single-colour and two-colour modes are expanded into hex values; gradient modes are
        /// logged by mode name alone.
        /// </summary>
        private static string DescribeStartColor(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return "단색" + ColorHex(g.color);
                case ParticleSystemGradientMode.TwoColors: return "랜덤[" + ColorHex(g.colorMin) + "~" + ColorHex(g.colorMax) + "]";
                default: return g.mode.ToString();
            }
        }

        /// <summary>
        /// Channels are truncated rather than rounded. For example, r = 0.5 gives 127.5, which
        /// becomes 127 and prints as 7F; alpha is printed as a two-decimal float.
        /// </summary>
        private static string ColorHex(Color c) => string.Format("#{0:X2}{1:X2}{2:X2}(a={3:F2})",
            (int)(c.r * 255f), (int)(c.g * 255f), (int)(c.b * 255f), c.a);

        /// <summary>
        /// Constant modes print their rate per second; curve modes print the mode name and the
        /// curve multiplier.
        /// </summary>
        private static string DescribeRate(ParticleSystem.MinMaxCurve curve)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return string.Format("상시 {0:F1}/s", curve.constant);
                case ParticleSystemCurveMode.TwoConstants:
                    return string.Format("상시 {0:F1}~{1:F1}/s", curve.constantMin, curve.constantMax);
                default:
                    return string.Format("{0}(배율={1:F1})", curve.mode, curve.curveMultiplier);
            }
        }

        /// <summary>
        /// Walks parents up to root without including root itself, then reverses to produce a
        /// root-to-leaf path; if t is root, the result is an empty string.
        /// </summary>
        private static string GetHierarchyPath(Transform t, Transform root)
        {
            var parts = new List<string>();
            Transform cur = t;
            while (cur != null && cur != root) { parts.Add(cur.name); cur = cur.parent; }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static ParticleSystem FindDroolParticle(Character queen)
        {
            string configured = QueenVenomParalysisConfig.DroolParticle.Value;
            // A null or empty config value falls back to the default name; any other value must
            // match a GameObject name exactly, including case.
            string targetName = string.IsNullOrEmpty(configured) ? DefaultDroolParticleName : configured;

            var all = queen.GetComponentsInChildren<ParticleSystem>(true);
            // The first match in GetComponentsInChildren order wins, including inactive objects;
            // the result is null when nothing matches, which sends Activate down the
            // fallback-light path.
            return all.FirstOrDefault(ps => ps.gameObject.name == targetName);
        }

        /// <summary>
        /// Returns the first transform whose name contains jaw in any letter case, or the queen's
        /// root transform, so the result is never null for a live queen.
        /// </summary>
        private static Transform FindMouthBone(Character queen)
        {
            // The cached value is reused only while the transform still exists; a destroyed bone
            // compares equal to null and triggers a fresh search.
            if (s_mouthBone.TryGetValue(queen, out var cached) && cached != null) return cached;

            Transform found = null;
            var candidates = new List<string>();
            CollectJawCandidates(queen.transform, candidates, ref found);
            if (found == null) found = queen.transform; // 없으면 본체에

            if (!s_boneSearchLogged)
            {
                s_boneSearchLogged = true;
                Plugin.Log.LogInfo(string.Format(
                    "[퀸극독마비] 입 뼈 자동 탐색(조명 폴백 전용) — 후보({0}개)={1}, 고른 뼈={2}.",
                    candidates.Count, string.Join(",", candidates), found.name));
            }
            // The entry is cleared in Deactivate, so the next activation searches again.
            s_mouthBone[queen] = found;
            return found;
        }

        /// <summary>
        /// Depth-first pre-order walk. Every matching name is recorded for the log, but found keeps
        /// only the first match because later hits see it non-null.
        /// </summary>
        private static void CollectJawCandidates(Transform t, List<string> candidates, ref Transform found)
        {
            if (t.name.ToLowerInvariant().Contains("jaw"))
            {
                candidates.Add(t.name);
                if (found == null) found = t;
            }
            foreach (Transform child in t) CollectJawCandidates(child, candidates, ref found);
        }

        /// <summary>
        /// Called once per low-health entry. Either branch fills anchorWorld, which positions the
        /// spit VFX spawned at the end.
        /// </summary>
        private static void Activate(Character queen)
        {
            ParticleSystem ps = FindDroolParticle(queen);
            Vector3 anchorWorld;
            // Negative config values are clamped to 0; an intensity of 0 disables both material
            // emission and the glow layer.
            float intensity = Mathf.Max(0f, QueenVenomParalysisConfig.DroolGlowIntensity.Value);
            Color tint = CreatureColorGlow.ParseColor(QueenVenomParalysisConfig.DroolColor.Value, "퀸극독마비");

            if (ps != null)
            {
                if (!s_flowPropertiesLogged)
                {
                    s_flowPropertiesLogged = true;
                    var probeR = ps.GetComponent<ParticleSystemRenderer>();
                    var probeMat = probeR?.sharedMaterial;
                    Plugin.Log.LogInfo("[퀸극독마비] 침 재질 '" + (probeMat != null ? probeMat.name : "?") + "'(셰이더=" + (probeMat != null && probeMat.shader != null ? probeMat.shader.name : "?") + ") 노출 속성(UnityPy 사전 조사) — _Color/_TintColor/_EmissionColor(색), _EmissionEnabled(0/1, 기본 0=꺼짐). 밝기 보강에 _EmissionEnabled=1 + _EmissionColor 사용.");
                }

                var main = ps.main;
                var emission = ps.emission;
                var state = new DroolState
                {
                    Ps = ps,
                    OriginalStartColor = main.startColor,
                    OriginalRateOverTime = emission.rateOverTime
                };
                // Stored before any change so Deactivate can restore the originals even if a later
                // step in this method fails.
                s_drool[queen] = state;

                // Passes the saved originals rather than the live values, so each call starts from
                // the captured values and no change is applied on top of an earlier one.
                ApplyDroolColor(ps, tint, state.OriginalStartColor);
                // The multiplier is floored at 0.1. Example: a constant 5/s with multiplier 3
                // becomes 15/s.
                ApplyDroolEmission(ps, state.OriginalRateOverTime, Mathf.Max(0.1f, QueenVenomParalysisConfig.DroolEmissionMultiplier.Value));

                // B) 재질 직접 색상 변경
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    state.OriginalSharedMaterial = r.sharedMaterial;
                    // Reading material creates a per-instance copy, so the edits below do not
                    // reach other users of the shared material.
                    Material m = r.material; // per-instance copy
                    if (m.HasProperty("_Color"))
                    {
                        var o = m.GetColor("_Color");
                        // Only the RGB channels take the tint; the material's existing alpha is
                        // kept.
                        m.SetColor("_Color", new Color(tint.r, tint.g, tint.b, o.a));
                    }
                    if (m.HasProperty("_TintColor"))
                    {
                        var o = m.GetColor("_TintColor");
                        m.SetColor("_TintColor", new Color(tint.r, tint.g, tint.b, o.a));
                    }
                    // Emission is turned on only when the shader exposes both properties and
                    // intensity is positive. The colour is the tint scaled by intensity, so
                    // intensity 2 doubles each channel.
                    if (intensity > 0f && m.HasProperty("_EmissionEnabled") && m.HasProperty("_EmissionColor"))
                    {
                        m.SetFloat("_EmissionEnabled", 1f);
                        m.SetColor("_EmissionColor", tint * intensity);
                    }
                }
                // The spit VFX is spawned at the drool particle's current world position.
                anchorWorld = ps.transform.position;

                // A1) 가벼운 글로우 레이어
                if (intensity > 0f)
                    CreateGlowLayer(queen, ps.transform, tint, intensity);

                Plugin.Log.LogInfo(string.Format(
                    "[퀸극독마비] 주둥이 변화 시작 — 침 파티클 '{0}' 색 변경(방출량 x{1:F1}), 발광 세기={2:F1}.",
                    ps.gameObject.name, QueenVenomParalysisConfig.DroolEmissionMultiplier.Value, intensity));
            }
            else
            {
                // 실패 시 fallback — 입 조명 (상시 점등)
                Plugin.Log.LogWarning(
                    "[퀸극독마비] 침 파티클('" + QueenVenomParalysisConfig.DroolParticle.Value + "')을 찾지 못해 입 조명(상시 점등)으로 대신함.");
                // FindMouthBone falls back to the queen's root transform, so the fallback light is
                // always parented somewhere on the queen.
                Transform mouth = FindMouthBone(queen);
                anchorWorld = mouth != null ? mouth.position : queen.transform.position;
                // Example: intensity 0 gives Max(0.5, 1) × 2 / 2 = 1; intensity 3 gives 3 × 2 / 2
                // = 3.
                CreateFallbackLight(queen, mouth, tint, Mathf.Max(0.5f, intensity > 0f ? intensity : 1f) * FallbackLightIntensity / 2f);
            }

            // 스피트 VFX
            var vfxObj = BossVFXManager.SpawnSafe(SpitHitVfx, anchorWorld, Quaternion.identity);
            // SpawnSafe may return nothing, in which case no scale or destroy timer is applied.
            if (vfxObj != null)
            {
                vfxObj.transform.localScale = Vector3.one * SpitVfxScale;
                // The VFX is scheduled for removal after 3 seconds, so nothing from it persists
                // into the active state.
                BossVFXManager.SafeDestroy(vfxObj, 3f);
            }
        }

        /// <summary>
        /// A) 파티클 startColor 를 런타임 컬러로 교체 — 모드별 원본 알파 유지.
        /// </summary>
        private static void ApplyDroolColor(ParticleSystem ps, Color tint, ParticleSystem.MinMaxGradient original)
        {
            var main = ps.main;
            // MinMaxGradient is a struct, so this edits a copy; the change only takes effect
            // through the assignment to main.startColor at the end.
            var grad = original;
            switch (grad.mode)
            {
                case ParticleSystemGradientMode.Color:
                    grad.color = new Color(tint.r, tint.g, tint.b, grad.color.a);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    grad.colorMin = new Color(tint.r, tint.g, tint.b, grad.colorMin.a);
                    grad.colorMax = new Color(tint.r, tint.g, tint.b, grad.colorMax.a);
                    break;
                default:
                    Plugin.Log.LogWarning(string.Format(
                        "[퀸극독마비] 침 startColor 모드({0})는 자동 색 교체 미지원 — 재질 색 변경에만 의존.",
                        grad.mode));
                    // Returns without assigning, which leaves startColor exactly as it was; only
                    // the material tint then shows the new colour.
                    return;
            }
            main.startColor = grad;
        }

        /// <summary>A2) 방출량 배율 — 곡선 모드별로 원본 값에 곱한다.</summary>
        private static void ApplyDroolEmission(ParticleSystem ps, ParticleSystem.MinMaxCurve original, float multiplier)
        {
            var emission = ps.emission;
            // Works on the saved original, which is a struct copy, and scales it in a way that
            // fits its mode. Curve modes scale only curveMultiplier, so the curve's shape is kept.
            var curve = original;
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    curve.constant *= multiplier;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    curve.constantMin *= multiplier;
                    curve.constantMax *= multiplier;
                    break;
                default:
                    curve.curveMultiplier *= multiplier;
                    break;
            }
            emission.rateOverTime = curve;
        }

        /// <summary>
        /// Resolves the glow material once per scene and logs the outcome. A missing prefab, child
        /// or renderer leaves a cached null.
        /// </summary>
        private static Material GetGlowSourceMaterial()
        {
            // Returns the cached value, null included, so a failed lookup is not repeated on later
            // activations.
            if (s_glowSourceLookupDone) return s_glowMaterialSource;
            s_glowSourceLookupDone = true;
            var srcPrefab = ZNetScene.instance?.GetPrefab(GlowSourcePrefab);
            Transform srcGlow = srcPrefab != null ? FindChildByName(srcPrefab.transform, GlowSourceChildName) : null;
            var srcRenderer = srcGlow != null ? srcGlow.GetComponent<ParticleSystemRenderer>() : null;
            s_glowMaterialSource = srcRenderer != null ? srcRenderer.sharedMaterial : null;
            Plugin.Log.LogInfo("[퀸극독마비] 글로우 재질 — " +
                (s_glowMaterialSource != null ? "'" + s_glowMaterialSource.name + "' 확보(원본='fx_CharredStone_Destruction/Glow')" : "확보 실패") + ".");
            return s_glowMaterialSource;
        }

        /// <summary>
        /// Depth-first search of descendants only; root itself is never matched, and the first
        /// match in child order wins.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform found = FindChildByName(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A1) 가벼운 글로우 레이어 — 침 파티클 옆에 파티클 시스템 1개, 크기·알파·방출량은 세기에 비례.</summary>
        private static void CreateGlowLayer(Character queen, Transform drool, Color tint, float intensity)
        {
            Material sourceMat = GetGlowSourceMaterial();
            // Without a source material the method returns here, so neither the glow layer nor the
            // weak light from CreateWeakLight is created.
            if (sourceMat == null) return;

            var go = new GameObject("QueenVenomParalysisDroolGlow");
            // Parented to the drool's parent with the drool's local pose, so the glow sits beside
            // the drool particle and follows the same bone.
            go.transform.SetParent(drool.parent, false);
            go.transform.localPosition = drool.localPosition;
            go.transform.localRotation = drool.localRotation;

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 0.8f;
            main.startSpeed = 0f;
            // Size grows with the square root of intensity. Example: intensity 4 gives 0.12 × 2 =
            // 0.24.
            main.startSize = 0.12f * Mathf.Sqrt(intensity);
            // Alpha is half the intensity, clamped to 0..1. Example: intensity 1 gives 0.5, and
            // intensity 4 is clamped to 1.
            main.startColor = new Color(tint.r, tint.g, tint.b, Mathf.Clamp01(0.5f * intensity));
            // Local simulation keeps live particles attached to the moving bone instead of leaving
            // trails in world space.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var emission = ps.emission;
            // Example: intensity 4 emits 16 particles per second.
            emission.rateOverTime = 4f * intensity;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;

            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            // The source material is copied, so this renderer never writes to the prefab's shared
            // material.
            rend.material = new Material(sourceMat); // per-instance
            ps.Play();

            // Overwrites any earlier entry for this queen; Deactivate destroys only the GameObject
            // currently stored here.
            s_glowLayers[queen] = go;

            // 약한 실제 광원
            CreateWeakLight(queen, drool, tint, intensity);
        }

        /// <summary>약한 실제 광원 — range 2m, 그림자 없음, 세기는 0.1~3 사이.</summary>
        private static void CreateWeakLight(Character queen, Transform anchor, Color tint, float intensity)
        {
            // One light per queen; if a light already exists, this call changes nothing.
            if (s_lights.ContainsKey(queen)) return;
            var lightGo = new GameObject("QueenVenomParalysisDroolLight");
            lightGo.transform.SetParent(anchor, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.enabled = true;
            light.color = tint;
            light.range = 2f;
            // Example: intensity 4 gives 0.3 × 4 = 1.2, inside the 0.1..3 clamp; intensity 20
            // gives 6, which is clamped to 3.
            light.intensity = Mathf.Clamp(SpitVfxScale * intensity, 0.1f, 3f);
            s_lights[queen] = light;
        }

        /// <summary>침 파티클을 찾지 못한 경우에만 사용하는 fallback 조명(입 뼈 위)</summary>
        private static void CreateFallbackLight(Character queen, Transform mouth, Color tint, float intensity)
        {
            // Shares the s_lights slot with CreateWeakLight, so a queen has at most one light of
            // either kind.
            if (mouth == null) return;
            if (s_lights.ContainsKey(queen)) return;
            var lightGo = new GameObject("QueenVenomParalysisMouthLight");
            lightGo.transform.SetParent(mouth, false);
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.enabled = true;
            light.color = tint;
            light.range = 4f;
            // The intensity is floored at SpitVfxScale, 0.3.
            light.intensity = Mathf.Max(SpitVfxScale, intensity);
            s_lights[queen] = light;
        }

        /// <summary>
        /// Safe to call repeatedly or for a queen that was never activated, since every lookup
        /// tolerates a missing key.
        /// </summary>
        private static void Deactivate(Character queen)
        {
            // Restores only while the particle system still exists; the entry is removed below in
            // either case.
            if (s_drool.TryGetValue(queen, out var state) && state.Ps != null)
            {
                // A) 원본 startColor/emissionRateOverTime 복구; 필요 시 sharedMaterial 복귀
                var main = state.Ps.main;
                main.startColor = state.OriginalStartColor;
                var emission = state.Ps.emission;
                emission.rateOverTime = state.OriginalRateOverTime;
                // Putting back the shared material makes the renderer stop using the tinted
                // per-instance copy made in Activate.
                if (state.OriginalSharedMaterial != null)
                {
                    var r = state.Ps.GetComponent<ParticleSystemRenderer>();
                    if (r != null) r.sharedMaterial = state.OriginalSharedMaterial;
                }
            }
            s_drool.Remove(queen);
            if (s_glowLayers.TryGetValue(queen, out var go) && go != null) UnityEngine.Object.Destroy(go);
            s_glowLayers.Remove(queen);
            // Destroys the light's whole GameObject, which was created solely to hold that light.
            if (s_lights.TryGetValue(queen, out var light) && light != null) UnityEngine.Object.Destroy(light.gameObject);
            s_lights.Remove(queen);
            // Clearing the cached bone makes the next fallback activation search the hierarchy
            // again.
            s_mouthBone.Remove(queen);
        }

        /// <summary>
        /// Empties every per-queen table and resets the once-only flags and the glow lookup, so the
        /// next scene logs and resolves from scratch.
        /// </summary>
        public static void ResetForSceneUnload()
        {
            s_active.Clear();
            s_mouthBone.Clear();
            s_lights.Clear();
            s_glowLayers.Clear();
            s_drool.Clear();
            s_boneSearchLogged = false;
            s_particleInventoryLogged = false;
            s_flowPropertiesLogged = false;
            s_glowSourceLookupDone = false;
            s_glowMaterialSource = null;
        }
    }

}

namespace bossadd.Patches
{
    /// <summary>
    /// 퀸 극독 마비 상태 효과 — 지속시간 동안 설정한 이모션을 유지해 입력을 막고, 해제 시 이모션을 멈춘다.
    /// </summary>
    public class SE_BossAddVenomParalysis : StatusEffect
    {
        /// <summary>
        /// Built once when the type is first used; it stays null if the method cannot be found or
        /// bound, and callers check for that.
        /// </summary>
        private static readonly System.Action<Character> s_stopEmote = BuildStopEmoteDelegate();

        /// <summary>Character.StopEmote 를 리플렉션으로 찾아 델리게이트로 만든다.</summary>
        private static System.Action<Character> BuildStopEmoteDelegate()
        {
            try
            {
                // AccessTools.Method returns null when no such method exists, which yields a null
                // delegate instead of an exception.
                var mi = AccessTools.Method(typeof(Character), "StopEmote");
                return mi != null ? AccessTools.MethodDelegate<System.Action<Character>>(mi) : null;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[퀸극독마비] Character.StopEmote 델리게이트 생성 실패 — 마비 해제 시 이모션이 자동으로 멈추지 않을 수 있음: " + e.Message);
                return null;
            }
        }

        public override void Setup(Character character)
        {
            // m_ttl is set before base.Setup so the base sees the resolved duration, which may
            // come from a test override.
            m_ttl = QueenEmoteCatalog.ResolveDuration();
            base.Setup(character);
            MaintainEmote();
            // 마비 원인/공격자 체력 로그
            var (why, atkHp) = QueenVenomParalysisApplyContext.TakePending(character);
            string whyMsg;
            switch (why)
            {
                case QueenVenomParalysisApplyContext.Reason.Parry: whyMsg = "패링으로 마비"; break;
                case QueenVenomParalysisApplyContext.Reason.Block: whyMsg = "가드로 마비"; break;
                default: whyMsg = "피격으로 마비"; break;
            }
            // A negative attacker health value is treated as unknown and logged with a placeholder
            // instead of a percentage.
            string atkMsg = atkHp >= 0f ? $"{atkHp:F0}%" : "알 수 없음(콘솔 명령 등 게이트 미경유)";
            Plugin.Log.LogInfo("[퀸극독마비] 입력 차단 시작 — 대상=" + character?.GetHoverName() + ", 결과=" + whyMsg + ", " +
                $"공격자 체력={atkMsg}, 지속시간={m_ttl:F1}s.");
        }

        /// <summary>
        /// Recomputes the duration when the effect's timer is reset, so a re-applied effect picks
        /// up current config and overrides.
        /// </summary>
        public override void ResetTime()
        {
            m_ttl = QueenEmoteCatalog.ResolveDuration();
            base.ResetTime();
        }

        /// <summary>
        /// Runs the base timer first, then re-checks the emote every update, so an emote that ends
        /// early is started again.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            MaintainEmote();
        }

        /// <summary>
        /// 소유자 플레이어가 이모션 중이면 멈추고, 테스트 재정의를 해제한다.
        /// </summary>
        public override void Stop()
        {
            // Only the owning instance of a Player acts here; other characters and remote copies
            // skip straight to clearing overrides.
            if (m_character != null && m_character.IsOwner() && m_character is Player player)
            {
                var emote = QueenEmoteCatalog.ResolveEmote();
                // The emote is stopped only when one is configured and the player is currently in
                // an emote.
                if (!string.IsNullOrEmpty(emote) && player.InEmote())
                {
                    if (s_stopEmote != null) s_stopEmote(player);
                    else Plugin.Log.LogWarning("[퀸극독마비] StopEmote 델리게이트 없음 — 이모션이 자동으로 멈추지 않을 수 있음.");
                }
            }
            // 테스트 재정의는 이번 마비가 끝나면 해제된다.
            QueenEmoteCatalog.TestEmoteOverride = null;
            // Both overrides are cleared before base.Stop, so they last for exactly one paralysis.
            QueenEmoteCatalog.TestDurationOverride = null;
            base.Stop();
            Plugin.Log.LogInfo("[퀸극독마비] 입력 차단 해제 — 대상=" + m_character?.GetHoverName() + ".");
        }

        /// <summary>
        /// 소유자 플레이어가 이모션 중이 아니면 설정한 이모션을 다시 시작한다.
        /// </summary>
        private void MaintainEmote()
        {
            // A null or empty emote disables emote upkeep entirely, and the effect then only runs
            // its timer.
            var emote = QueenEmoteCatalog.ResolveEmote();
            if (string.IsNullOrEmpty(emote)) return;
            if (m_character == null || !m_character.IsOwner()) return;
            if (!(m_character is Player player)) return;
            // The name is lowercased before StartEmote, and GetOneShot decides whether the emote
            // plays once or loops.
            if (!player.InEmote())
                player.StartEmote(emote.ToLowerInvariant(), QueenEmoteCatalog.GetOneShot(emote));
        }
    }

    /// <summary>
    /// 마비 이모션/지속시간 해석 + 테스트 재정의.
    /// </summary>
    internal static class QueenEmoteCatalog
    {
        private static bool s_logged;
        /// <summary>테스트용 이모션 재정의 — 마비 종료 시 해제.</summary>
        public static string TestEmoteOverride;
        /// <summary>테스트용 지속시간 재정의 — 마비 종료 시 해제.</summary>
        public static float? TestDurationOverride;

        /// <summary>
        /// A null override defers to config; any non-null override, including an empty string,
        /// takes precedence.
        /// </summary>
        public static string ResolveEmote() => TestEmoteOverride ?? QueenVenomParalysisConfig.Emote.Value;
        /// <summary>지속시간(최소 0.1초).</summary>
        public static float ResolveDuration() => Mathf.Max(0.1f, TestDurationOverride ?? QueenVenomParalysisConfig.Duration.Value);

        /// <summary>
        /// Emotes 열거형 이름과 대소문자 무시로 비교해 Emote 특성의 OneShot 을 돌려준다(특성이 없으면 1회형).
        /// </summary>
        public static bool GetOneShot(string emoteName)
        {
            // Enum.GetValues is scanned each call; None is skipped, so asking for none falls
            // through to the default of true.
            foreach (Emotes e in System.Enum.GetValues(typeof(Emotes)))
            {
                if (e == Emotes.None) continue;
                if (string.Equals(e.ToString(), emoteName, System.StringComparison.OrdinalIgnoreCase))
                {
                    var field = typeof(Emotes).GetField(e.ToString());
                    var attr = field?.GetCustomAttribute<Emote>();
                    // A matching enum field with no Emote attribute counts as one-shot.
                    return attr == null || attr.OneShot;
                }
            }
            return true; // 목록에 없으면 1회형으로 본다
        }

        /// <summary>
        /// Logs every emote with its one-shot or looping kind, using the same attribute rule as
        /// GetOneShot, once until reset.
        /// </summary>
        public static void LogOnce()
        {
            if (s_logged) return;
            s_logged = true;
            var list = new List<string>();
            foreach (Emotes e in System.Enum.GetValues(typeof(Emotes)))
            {
                if (e == Emotes.None) continue;
                var field = typeof(Emotes).GetField(e.ToString());
                var attr = field?.GetCustomAttribute<Emote>();
                bool oneShot = attr == null || attr.OneShot;
                list.Add(e.ToString().ToLowerInvariant() + "(" + (oneShot ? "1회형" : "반복형") + ")");
            }
            Plugin.Log.LogInfo($"[퀸극독마비] 이모션 목록({list.Count}개) — {string.Join(", ", list)}.");
        }

        /// <summary>
        /// Lets the emote list be logged again in the next scene and drops any leftover test
        /// overrides.
        /// </summary>
        public static void ResetForSceneUnload()
        {
            s_logged = false;
            TestEmoteOverride = null;
            TestDurationOverride = null;
        }
    }
}
