using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 에이크쉬르의 Sparcs(lightning_sparcs) 파티클을 지정한 보스의 본에 복제 부착하는 유틸리티.
    /// 어떤 보스에도 동일하게 쓸 수 있도록 분리한 공용 헬퍼.
    /// - ApplyBodyLightningSelf: 보스 자신이 가진 Sparcs 파티클 하나를 소스로 삼아 색·세기·범위를 덮어쓴 클론을
    ///   몸통 주요 본(척추/골반/목/허벅지 등)에 부착하는 방식.
    /// - ApplyClonedHornGlow: 머리/뿔 본에 에이크쉬르 프리팹의 Sparcs를 별도 GameObject로 복제 부착하는 방식.
    /// </summary>
    internal static class BossSparcsLightningEffect
    {
        // 에이크쉬르 Sparcs 파티클이 쓰는 머티리얼 이름(부분 일치).
        private const string SparcsMaterialName = "lightning_sparcs";

        // 몸통에 붙일 주요 본 키워드(부분 일치, GameObject 이름 대소문자 무시). 팔/발 쪽 키워드는 넣지 않았다.
        private static readonly string[] BodyBoneKeywords = { "spine", "pelvis", "hip", "neck", "chest", "torso", "thigh" };

        // 보스 1마리당 클론을 붙일 몸통 본의 상한.
        private const int MaxBodyBones = 10;

        // 몬스터 단위 Sparcs 소스 발견 캐시.
        private static readonly Dictionary<int, HornState> s_hornState = new Dictionary<int, HornState>();

        // 몬스터 단위 클론 캐시.
        private static readonly Dictionary<int, BodyState> s_bodyState = new Dictionary<int, BodyState>();

        // 에이크쉬르 Sparcs 템플릿(1회 탐색 결과).
        private static GameObject s_sparcsTemplate;
        /// <summary>
        /// Set before the search runs, so a failed lookup is never retried; the template stays null
        /// for the rest of the session.
        /// </summary>
        private static bool s_sparcsTemplateSearched;

        // ── 몸통 전용: 보스 자신의 Sparcs 파티클을 소스로 사용 ──

        /// <summary>
        /// root 하위에 이미 존재하는 Sparcs 파티클 중 탐색순상 첫 번째를 소스로 삼아,
        /// 몸통 주요 본(BodyBoneKeywords)에 색·세기·범위를 덮어쓴 클론을 부착한다.
        /// </summary>
        public static void ApplyBodyLightningSelf(GameObject root, Color color, float intensity, float scale, float spread, string logTag)
        {
            if (root == null)
                return;

            // The scan result is cached per root, so particles added to the boss after the first
            // call are never picked up as a source.
            HornState sourceState = GetOrFindHorn(root, logTag);
            // An empty source list returns early without setting Applied, so a later call scans
            // the cache again but still finds nothing.
            if (sourceState.Sparcs.Count == 0)
                return;

            // 탐색순상 첫 번째 Sparcs 파티클 1개를 소스로 삼는다.
            ApplyBodyLightningBones(root, sourceState.Sparcs[0].gameObject, color, intensity, scale, spread, logTag);
        }

        /// <summary>
        /// 소스 Sparcs를 BodyBoneKeywords로 식별한 골격 본마다 클론 1개씩 부착한다.
        /// 클론은 본 로컬 원점에 두고, 시작 색/크기·방출량만 옵션 값으로 조정한 뒤 shape 범위를 축소해
        /// 몸체에 밀착시킨다. 나머지 파티클 사양은 원본 그대로 유지한다.
        /// </summary>
        private static void ApplyBodyLightningBones(GameObject root, GameObject sourceTemplate, Color color, float intensity, float scale, float spread, string logTag)
        {
            // This state is keyed by the same instance ID that ApplyClonedHornGlow uses, so
            // whichever of the two runs first on a root blocks the other.
            BodyState state = GetOrCreateBodyState(root);
            // 재호출로 클론이 중복되지 않도록 Applied 플래그로 1회만 적용.
            if (state.Applied)
                return;

            List<Transform> bones = FindBodyBones(root);
            if (bones.Count == 0)
            {
                Plugin.Log.LogWarning($"[{logTag}] '{root.name}' 하위에서 몸통 본(spine/pelvis/neck/thigh 등)을 찾지 못해 번개 배치 생략.");
                // Marked applied even with no bones found, so the warning is logged once per root
                // instead of on every call.
                state.Applied = true;
                return;
            }

            // Color times intensity can push channels above 1; alpha is then forced to 1 so
            // intensity never changes transparency. For example, (0.5, 0.7, 1, 0.4) × 2 gives (1,
            // 1.4, 2, 1).
            var col = color * intensity;
            col.a = 1f;
            // 방출량 배율은 scale을 1~2.5 범위로 제한해 사용한다.
            float emissionMult = Mathf.Clamp(scale, 1f, 2.5f);
            // shape 축소 계수: scale에 반비례(0.15~1 범위)하고 spread 옵션을 곱한다.
            float shrinkFactor = Mathf.Clamp(0.3f / Mathf.Max(scale, 0.1f), 0.15f, 1f) * Mathf.Max(spread, 0.01f);

            foreach (Transform bone in bones)
            {
                // 본마다 클론 1개만, 본 로컬 원점에 둔다.
                var clone = UnityEngine.Object.Instantiate(sourceTemplate, bone);
                // Instantiate keeps the source's local rotation and scale, so only the position is
                // reset to the bone origin.
                clone.transform.localPosition = Vector3.zero;
                clone.name = "BossAdd_BodySparcsClone";
                foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // MainModule and EmissionModule are struct handles onto the system, so
                    // assigning through these locals changes the particle system itself.
                    var main = ps.main;
                    main.startColor = (ParticleSystem.MinMaxGradient)col;
                    // 시작 크기 배율은 0.05~3 범위로 제한.
                    main.startSizeMultiplier *= Mathf.Clamp(scale, 0.05f, 3f);
                    var emission = ps.emission;
                    emission.rateOverTimeMultiplier *= emissionMult;
                    // 발생 범위만 축소하고 나머지 파라미터는 건드리지 않는다.
                    ShrinkShapeToSurface(ps, shrinkFactor);
                }
                state.Clones.Add(clone);
            }

            state.Applied = true;
            Plugin.Log.LogInfo($"[{logTag}] '{root.name}' 골격 본 {bones.Count}개({string.Join(", ", bones.Select(b => b.name))})에 번개 배치 완료.");
        }

        /// <summary>
        /// 클론 파티클의 shape 모듈 범위(반지름 또는 스케일)를 shrink만큼 축소해 몸체에 밀착되게 한다.
        /// </summary>
        private static void ShrinkShapeToSurface(ParticleSystem ps, float shrink)
        {
            // ShapeModule is also a struct handle, so changes to this local go straight to the
            // particle system.
            var shape = ps.shape;
            if (!shape.enabled)
                return;

            // 반지름을 쓰는 계열은 radius를, 박스 계열과 그 외는 scale을 축소한다.
            switch (shape.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.SphereShell:
                case ParticleSystemShapeType.Hemisphere:
                case ParticleSystemShapeType.HemisphereShell:
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.ConeVolume:
                case ParticleSystemShapeType.ConeVolumeShell:
                case ParticleSystemShapeType.Donut:
                    shape.radius *= shrink;
                    break;
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                    // 박스 계열 shape는 .radius가 없으므로 .scale로만 축소.
                    shape.scale *= shrink;
                    break;
                // Every other shape type, such as mesh, circle or edge, is scaled through
                // transform scale. Circle keeps its radius at full size.
                default:
                    shape.scale *= shrink;
                    break;
            }
        }

        /// <summary>지정 루트 하위에서 몸통 주요 본을 찾는다(최대 MaxBodyBones개).</summary>
        private static List<Transform> FindBodyBones(GameObject root)
        {
            var result = new List<Transform>();
            // 이름에서 "_"와 공백을 제거한 정규화 이름 기준으로 중복을 제거한다.
            var seenNormalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Transforms come back in depth-first hierarchy order, so the bones nearer the top of
            // the skeleton fill the MaxBodyBones slots first.
            var transforms = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in transforms)
            {
                string n = t.name;
                // "roll"/"twist"가 이름에 들어있는 회전 보조 본은 키워드 매칭 전에 먼저 제외.
                if (n.IndexOf("roll", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                if (n.IndexOf("twist", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                foreach (string keyword in BodyBoneKeywords)
                {
                    if (n.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Uses the original case, but the set ignores case, so names like
                        // "Spine_1" and "spine 1" count as the same bone.
                        string normalized = n.Replace("_", "").Replace(" ", "");
                        if (!seenNormalized.Add(normalized))
                            break; // 정규화 이름이 같은 본이 이미 잡혔으면 생략.
                        result.Add(t);
                        break;
                    }
                }
                // Checked after each transform, so the list never holds more than MaxBodyBones
                // entries.
                if (result.Count >= MaxBodyBones)
                    break;
            }
            return result;
        }

        // ── 뿔 전용: 에이크쉬르 Sparcs 복제 부착 ──

        /// <summary>
        /// 머리/뿔 본(없으면 루트)에 에이크쉬르 Sparcs를 별도 GameObject로 Instantiate하여 부착한다.
        /// </summary>
        public static void ApplyClonedHornGlow(GameObject root, Color color, float intensity, float scale, string logTag)
        {
            if (root == null)
                return;

            var gs = GetOrCreateBodyState(root);
            if (gs.Applied)
                return;
            // Set before the template lookup, so a missing template is not retried for this root
            // until Cleanup removes its state.
            gs.Applied = true;

            GameObject sparcs = GetSparcsTemplate();
            if (sparcs == null)
            {
                Plugin.Log.LogWarning($"[{logTag}] 에이크쉬르 Sparcs 템플릿을 찾지 못해 '{root.name}' 뿔 발광 생략(재시도 안 함).");
                return;
            }

            Transform headBone = FindHeadOrHornBone(root);
            // If no head or horn bone is found, the effect attaches to the root transform at its
            // origin.
            var inst = UnityEngine.Object.Instantiate(sparcs, headBone != null ? headBone : root.transform);
            inst.transform.localPosition = Vector3.zero;
            inst.name = "BossAdd_HornSparcsClone";

            foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                var col = color * intensity;
                col.a = 1f;
                main.startColor = (ParticleSystem.MinMaxGradient)col;
                // The horn clamp range (0.1 to 5) is wider than the body clamp (0.05 to 3).
                main.startSizeMultiplier *= Mathf.Clamp(scale, 0.1f, 5f);
            }

            gs.Clones.Add(inst);
            string headTarget = headBone != null
                ? $"본 '{headBone.name}'"
                : "루트(머리/뿔 본을 못 찾아 폴백)";
            Plugin.Log.LogInfo($"[{logTag}] '{root.name}' {headTarget}에 뿔 발광(Sparcs 복제) 부착 완료.");
        }

        /// <summary>머리/뿔 본을 찾아 반환한다(없으면 null).</summary>
        private static Transform FindHeadOrHornBone(GameObject root)
        {
            string[] hornKeywords = { "horn", "antler", "head" };
            // Keywords are tried in priority order: any "horn" bone beats an "antler" bone, which
            // beats a "head" bone, wherever they sit in the hierarchy.
            foreach (string hk in hornKeywords)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name.IndexOf(hk, StringComparison.OrdinalIgnoreCase) >= 0)
                        return t;
                }
            }
            return null;
        }

        /// <summary>root 단위 클론 상태를 가져오거나 새로 만든다.</summary>
        private static BodyState GetOrCreateBodyState(GameObject root)
        {
            // Instance IDs are unique only among live objects in a session, so without Cleanup
            // these entries build up for bosses that have been destroyed.
            int instanceId = root.GetInstanceID();
            if (!s_bodyState.TryGetValue(instanceId, out BodyState state))
            {
                state = new BodyState();
                s_bodyState[instanceId] = state;
            }
            return state;
        }

        /// <summary>
        /// root 하위에서 lightning_sparcs 재질을 사용하는 파티클을 찾는다. 인스턴스당 1회만 스캔한다.
        /// </summary>
        private static HornState GetOrFindHorn(GameObject root, string logTag)
        {
            int instanceId = root.GetInstanceID();
            if (s_hornState.TryGetValue(instanceId, out var existing))
                return existing;

            var state = new HornState();
            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var rend = ps.GetComponent<ParticleSystemRenderer>();
                var mat = rend != null ? rend.sharedMaterial : null;
                if (mat != null &&
                    mat.name.IndexOf(SparcsMaterialName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    state.Sparcs.Add(ps);
                }
            }
            s_hornState[instanceId] = state;

            if (state.Sparcs.Count == 0)
                Plugin.Log.LogWarning($"[{logTag}] '{root.name}' 하위에서 재질 'lightning_sparcs' 파티클을 찾지 못함 — 몸 번개 생략.");
            else
                Plugin.Log.LogInfo($"[{logTag}] '{root.name}' Sparcs 파티클 {state.Sparcs.Count}개 발견 — 몸 번개 복제 소스로 확정.");
            return state;
        }

        // ── 에이크쉬르 Sparcs 프리팹 템플릿(1회 탐색) ──
        // (ApplyClonedHornGlow 전용)
        private static GameObject GetSparcsTemplate()
        {
            if (s_sparcsTemplateSearched)
                return s_sparcsTemplate;
            s_sparcsTemplateSearched = true;

            // The template points to a child of the prefab asset, not to a spawned instance, so
            // clones copy the prefab's settings.
            GameObject eikth = ZNetScene.instance?.GetPrefab("Eikthyr");
            if (eikth == null)
                return null;

            foreach (ParticleSystem ps in eikth.GetComponentsInChildren<ParticleSystem>(true))
            {
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                var mat = renderer != null ? renderer.sharedMaterial : null;
                if (mat != null &&
                    mat.name.IndexOf(SparcsMaterialName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    s_sparcsTemplate = ps.gameObject;
                    break;
                }
            }

            if (s_sparcsTemplate == null)
                Plugin.Log.LogWarning("[BossSparcs] 에이크쉬르 프리팹에서 'lightning_sparcs' 파티클 템플릿을 찾지 못함.");
            return s_sparcsTemplate;
        }

        /// <summary>보스 파괴/재스폰 시 캐시와 클론 정리(다음 생성에서 다시 스캔하도록).</summary>
        public static void Cleanup(GameObject root)
        {
            if (root == null)
                return;
            int instanceId = root.GetInstanceID();
            // Only the scan is dropped here. The source particles are the boss's own objects and
            // are destroyed along with it.
            s_hornState.Remove(instanceId);
            if (s_bodyState.TryGetValue(instanceId, out var bodyState))
            {
                // Null checks are needed because clones parented under bones may already be gone
                // when the boss is destroyed.
                foreach (GameObject c in bodyState.Clones)
                    if (c != null)
                        UnityEngine.Object.Destroy(c);
                s_bodyState.Remove(instanceId);
            }
        }

        // ── 공용 상태 모델 ──

        private sealed class HornState
        {
            // 소스 Sparcs 파티클(재질 lightning_sparcs)만 모은다(복제본은 만들지 않음).
            public readonly List<ParticleSystem> Sparcs = new List<ParticleSystem>();
        }

        private sealed class BodyState
        {
            public bool Applied;
            public readonly List<GameObject> Clones = new List<GameObject>();
        }
    }
}
