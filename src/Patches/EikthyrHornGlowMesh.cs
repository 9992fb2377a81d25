/*
 * Finds the horn region of a boss's 'Deer' skinned mesh and makes only that region glow, or
 * recolors it when the material has no emission slots. Apply bakes the current pose and converts
 * the baked vertices to world space, using whichever transform candidate best matches the
 * renderer's bounds. It gives each vertex its nearest bone and keeps head-group vertices above the
 * highest head bone plus a margin. BuildMask rasterizes the triangles touching those vertices into
 * a UV mask, which goes into the emission map of a per-renderer material copy or into
 * ApplyMainTextureRecolorWithMask. Per-root State in s_state turns later Apply calls into no-ops
 * once finished and lets Cleanup destroy what was created; a Harmony finalizer on
 * ZNetScene.RemoveObjects also swallows that method's exceptions and prunes destroyed entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace bossadd.Patches
{
    /// <summary>
    /// 에이코타르 'Deer' 렌더러의 뿔 영역에만 발광(또는 메인 텍스처 재착색)을 적용한다.
    /// 현재 포즈를 BakeMesh로 구워 각 정점의 최근접 본을 구하고, 머리 계열 본(HeadGroupKeywords)에
    /// 가장 가까우면서 그 본들의 최고 world Y + HeadGroupMargin보다 위에 있는 정점만 골라
    /// UV 마스크 텍스처를 만든다. 원본 메시와 공유 재질은 건드리지 않는다.
    /// </summary>
    internal static class EikthyrHornGlowMesh
    {
        /// <summary>
        /// Mask side length in pixels; UVs are scaled by this, so a UV coordinate of 0.5 lands on
        /// pixel 128.
        /// </summary>
        private const int MaskSize = 256;
        /// <summary>
        /// Only limits how many bones the nearest-vertex log lists; it has no effect on selection.
        /// </summary>
        private const int TopBoneLogCount = 10;
        /// <summary>
        /// Only the out-of-range selection fraction leads to a retry; every other failure sets Done
        /// on the first attempt.
        /// </summary>
        private const int MaxAttempts = 3;
        /// <summary>Sanity bounds on the selected-vertex fraction. Outside them the selection is
        /// treated as a transient pose effect and retried, up to MaxAttempts times.</summary>
        private const float MinSelectedFraction = 0.01f;
        /// <summary>
        /// Example: with 10,000 baked vertices, 100 to 4,000 selected vertices pass, while 99 or
        /// 4,001 trigger a retry.
        /// </summary>
        private const float MaxSelectedFraction = 0.4f;
        /// <summary>Height above the highest head-group bone a vertex must reach to count as horn.</summary>
        private const float HeadGroupMargin = 0.3f;
        /// <summary>
        /// Matched as case-insensitive substrings, so names like 'Head', 'EarL' or 'jaw_end' all
        /// join the head group.
        /// </summary>
        private static readonly string[] HeadGroupKeywords = new[] { "head", "ear", "eye", "jaw", "horn", "antler" };
        /// <summary>
        /// Checked in this order; the first property that holds a Texture2D is the one recolored.
        /// </summary>
        private static readonly string[] MainTexProps = new[] { "_MainTex", "_BaseColorMap", "_BaseMap" };
        /// <summary>
        /// Done stops further work, AttemptCount drives the retry limit, and the three objects are
        /// what Cleanup destroys.
        /// </summary>
        private sealed class State
        {
            public bool Done;
            public int AttemptCount;
            public Material InstanceMaterial;
            public Texture2D MaskTexture;
            public Texture2D RecoloredTexture;
        }

        /// <summary>
        /// Keyed by the root GameObject's instance ID; an entry stays after Done until Cleanup
        /// removes it.
        /// </summary>
        private static readonly Dictionary<int, State> s_state = new Dictionary<int, State>();

        /// <summary>
        /// Meant to be called repeatedly; a call either ends with Done set or returns early so a
        /// later call can retry. The value color times intensity drives both the emission and the
        /// recolor paths.
        /// </summary>
        public static void Apply(GameObject root, Color color, float intensity, string logTag)
        {
            if (root == null) return;

            int id = root.GetInstanceID();
            State st;
            // A finished entry returns at once, so both success and permanent failure cost nothing
            // on later calls.
            if (s_state.TryGetValue(id, out st))
            {
                if (st.Done) return;
            }
            else
            {
                st = new State();
                s_state.Add(id, st);
            }

            // Counted before any check, so every call uses up one attempt, including calls that
            // bail out.
            st.AttemptCount++;
            var smr = FindDeerRenderer(root);
            if (smr == null || smr.sharedMesh == null)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] 'Deer' SkinnedMeshRenderer(또는 sharedMesh)를 찾지 못함 — 적용 포기(재시도 안 함).");
                st.Done = true;
                return;
            }

            Plugin.Log.LogInfo($"[{logTag}:진단] (시도 {st.AttemptCount}/{MaxAttempts}) 'Deer' sharedMesh.isReadable={smr.sharedMesh.isReadable}, " +
                $"vertexCount={smr.sharedMesh.vertexCount}, shader='{smr.sharedMaterial?.shader?.name}'.");

            var bones = smr.bones;
            if (bones == null || bones.Length == 0)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] smr.bones가 비어있음 — 적용 포기(재시도 안 함).");
                st.Done = true;
                return;
            }

            {
                // Diagnostic dump of every bone name with its world position; null slots are
                // written as 'null'.
                var names = new System.Text.StringBuilder();
                for (int b = 0; b < bones.Length; b++) names.Append(bones[b] != null ? $"{bones[b].name}@({bones[b].position.x:F1},{bones[b].position.y:F1},{bones[b].position.z:F1}); " : "null; ");
                Plugin.Log.LogInfo($"[{logTag}:진단] 본 {bones.Length}개 — {names}");
            }

            // Holds indices into bones rather than transforms, so it can be compared directly with
            // the values in nearestBone.
            var headGroup = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                var nm = bones[i].name;
                if (HeadGroupKeywords.Any(kw => nm.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)) headGroup.Add(i);
            }

            if (headGroup.Count == 0)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] head/ear/eye/jaw/horn/antler 이름을 가진 본을 하나도 못 찾음 — 적용 포기(재시도 안 함).");
                st.Done = true;
                return;
            }
            // Reads live bone positions, the same pose that BakeMesh captures below; a vertex must
            // be higher than this plus HeadGroupMargin to count as horn.
            float maxHeadBoneWorldY = headGroup.Max(bi => bones[bi].position.y);
            {
                var groupNames = string.Join(",", headGroup.Select(bi => bones[bi].name));
                Plugin.Log.LogInfo($"[{logTag}:진단] 대상 본 묶음 {headGroup.Count}개({groupNames}), 최고 world Y={maxHeadBoneWorldY:F2}, margin={HeadGroupMargin:F2}.");
            }

            // From here on, every exit path destroys this mesh.
            Mesh baked = new Mesh();
            Vector3[] localVertices;
            Vector2[] vertexUvs;
            int[] tris;
            try
            {
                // BakeMesh writes the skinned, posed vertices, so the selection follows the
                // current animation frame rather than the bind pose.
                smr.BakeMesh(baked);
                localVertices = baked.vertices;
                vertexUvs = baked.uv;
                tris = baked.triangles;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] BakeMesh 예외 — {e.Message}. 적용 포기(재시도 안 함).");
                UnityEngine.Object.Destroy(baked);
                st.Done = true;
                return;
            }

            Plugin.Log.LogInfo($"[{logTag}:진단] BakeMesh 결과 — vertices={localVertices.Length}, uv={vertexUvs.Length}, triangles={tris.Length / 3}.");
            // Guards PickBestTransformCandidate, which reads element 0, and the per-vertex UV
            // lookups in BuildMask.
            if (localVertices.Length == 0 || localVertices.Length != vertexUvs.Length)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] BakeMesh 결과가 비어있거나 UV 개수 불일치 — 적용 포기(재시도 안 함).");
                UnityEngine.Object.Destroy(baked);
                st.Done = true;
                return;
            }

            // The coordinate space of the baked vertices is not assumed; the candidate whose
            // bounds agree with smr.bounds is used.
            var worldVertices = PickBestTransformCandidate(smr, localVertices, logTag);
            if (worldVertices == null)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] 좌표 변환 후보 전부 smr.bounds와 불일치 — 적용 포기(재시도 안 함).");
                UnityEngine.Object.Destroy(baked);
                st.Done = true;
                return;
            }

            // Nearest bone (by world position) for every baked vertex.
            var nearestBone = new int[worldVertices.Length];
            // Per-bone counters used only for the diagnostic log below.
            var perBoneCount = new int[bones.Length];
            // Brute force over every vertex and every bone; bestBone stays -1 only when every bone
            // slot is null.
            for (int v = 0; v < worldVertices.Length; v++)
            {
                float bestDist = float.MaxValue;
                int bestBone = -1;
                for (int b = 0; b < bones.Length; b++)
                {
                    if (bones[b] == null) continue;
                    // Squared distance keeps the same ordering as true distance without a square
                    // root.
                    float d = (worldVertices[v] - bones[b].position).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; bestBone = b; }
                }
                nearestBone[v] = bestBone;
                if (bestBone >= 0) perBoneCount[bestBone]++;
            }
            // Diagnostic only: lists the bones that own the most nearest vertices.
            var topBones = Enumerable.Range(0, bones.Length)
                .Where(bi => bones[bi] != null)
                .OrderByDescending(bi => perBoneCount[bi])
                .Take(TopBoneLogCount)
                .Select(bi => $"{bones[bi].name}={perBoneCount[bi]}");
            Plugin.Log.LogInfo($"[{logTag}:진단] 본별 최근접 정점 개수 상위 {TopBoneLogCount}개 — {string.Join(", ", topBones)}.");

            // Indices into the baked vertex and UV arrays; BuildMask tests each triangle's corners
            // against this set.
            var selectedIndices = new HashSet<int>();
            float minWorldY = float.MaxValue, maxWorldY = float.MinValue;
            for (int i = 0; i < worldVertices.Length; i++)
            {
                // An index of -1 is never in headGroup, so vertices with no bone are skipped here.
                if (!headGroup.Contains(nearestBone[i])) continue;
                // Only vertices above the highest head-group bone (plus margin) count as horn.
                if (worldVertices[i].y <= maxHeadBoneWorldY + HeadGroupMargin) continue;
                selectedIndices.Add(i);
                if (worldVertices[i].y < minWorldY) minWorldY = worldVertices[i].y;
                if (worldVertices[i].y > maxWorldY) maxWorldY = worldVertices[i].y;
            }
            var selectedCount = selectedIndices.Count;
            var totalVertices = localVertices.Length;
            // totalVertices is non-zero because of the earlier check; for example, 250 of 5,000
            // gives 0.05, which is inside the range.
            float selectedFraction = (float)selectedCount / totalVertices;
            Plugin.Log.LogInfo($"[{logTag}:진단] 선택된 정점={selectedCount}/{totalVertices}({selectedFraction:P1})" +
                (selectedCount > 0 ? $" (world Y범위=[{minWorldY:F2},{maxWorldY:F2}])" : "") + ".");

            // An implausible horn size is treated as a bad pose: the baked mesh is dropped and
            // Done stays false until the third attempt, so the next Apply call bakes again.
            if (selectedFraction < MinSelectedFraction || selectedFraction > MaxSelectedFraction)
            {
                UnityEngine.Object.Destroy(baked);
                if (st.AttemptCount >= MaxAttempts)
                {
                    Plugin.Log.LogWarning($"[{logTag}:진단] 선택 비율 비정상({selectedFraction:P1}, 정상범위 {MinSelectedFraction:P0}~{MaxSelectedFraction:P0}) — " +
                        $"재시도 {MaxAttempts}회 모두 소진, 적용 포기.");
                    st.Done = true;
                }
                else
                {
                    Plugin.Log.LogInfo($"[{logTag}:진단] 선택 비율 비정상({selectedFraction:P1}) — 포즈 일시적 영향으로 추정, " +
                        $"다음 기회에 재시도({st.AttemptCount}/{MaxAttempts}).");
                }
                return;
            }

            // Built from the same baked UVs and triangles used for the selection, before baked is
            // destroyed.
            var mask = BuildMask(vertexUvs, tris, selectedIndices, out int filledTriangles, out int totalTriangles);
            UnityEngine.Object.Destroy(baked);
            Plugin.Log.LogInfo($"[{logTag}:진단] 마스크 생성 완료 — 채운 삼각형={filledTriangles}/{totalTriangles} " +
                $"({(totalTriangles > 0 ? filledTriangles * 100f / totalTriangles : -1f):F1}%).");

            // Independent material for this renderer only — smr.material gives a per-renderer copy, so
            // the shared material used by other renderers stays untouched.
            Material instanceMat = smr.material;
            // Both properties are needed, because the mask only limits the glow when it sits in
            // _EmissionMap alongside an emission color.
            bool hasEmissionColor = instanceMat.HasProperty("_EmissionColor");
            bool hasEmissionMap = instanceMat.HasProperty("_EmissionMap");
            Plugin.Log.LogInfo($"[{logTag}:진단] 인스턴스 재질 셰이더='{instanceMat.shader.name}', " +
                $"_EmissionColor 존재={hasEmissionColor}, _EmissionMap 존재={hasEmissionMap}.");

            if (hasEmissionColor && hasEmissionMap)
            {
                // Shaders that compile emission as a keyword variant ignore _EmissionColor unless
                // _EMISSION is on.
                instanceMat.EnableKeyword("_EMISSION");
                instanceMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                // Example: color (1, 0.5, 0) at intensity 3 gives emission (3, 1.5, 0); alpha is
                // forced to 1.
                var emission = color * intensity;
                emission.a = 1f;
                instanceMat.SetColor("_EmissionColor", emission);
                instanceMat.SetTexture("_EmissionMap", mask);
                // Stored so that Cleanup can destroy the material copy and the mask.
                st.InstanceMaterial = instanceMat;
                st.MaskTexture = mask;
                st.Done = true;
                Plugin.Log.LogInfo($"[{logTag}] '{root.name}' 뿔 영역 발광 적용 완료(마스크+인스턴스 재질, _EMISSION 키워드 명시적으로 켬).");
                return;
            }

            Plugin.Log.LogInfo(!hasEmissionColor
                ? $"[{logTag}:진단] '_EmissionColor' 프로퍼티 자체가 없음 — 재착색 경로로 전환."
                : $"[{logTag}:진단] '_EmissionMap' 슬롯이 없어 마스크를 걸 수 없음 — 재착색 경로로 전환.");
            // On success this path destroys the mask itself, so only the recolored texture is kept
            // in State.
            var recolored = ApplyMainTextureRecolorWithMask(smr, instanceMat, mask, color, intensity, logTag);
            if (recolored != null)
            {
                st.InstanceMaterial = instanceMat;
                st.RecoloredTexture = recolored;
                st.Done = true;
            }
            else
            {
                // The recolor path returns null before it touches the mask, so the mask is
                // destroyed here instead.
                UnityEngine.Object.Destroy(mask);
                Plugin.Log.LogWarning($"[{logTag}:진단] 발광·재착색 경로 모두 실패 — 적용 포기(재시도 안 함).");
                st.Done = true;
            }
        }

        // Returns the world-space transform candidate whose baked-point bounds best match the
        // renderer's own bounds in both size and center; null if even the best one is out of tolerance.
        private static Vector3[] PickBestTransformCandidate(SkinnedMeshRenderer smr, Vector3[] localVertices, string logTag)
        {
            // Acceptance limits: the candidate's bounds diagonal must be 0.5x to 2x the
            // renderer's, and its center may be off by at most one reference diagonal.
            const float maxSizeRatio = 2.0f;
            const float maxCenterDist = 1.0f;

            Transform t = smr.transform;
            // The renderer's world-space bounds serve as the reference for every candidate.
            Bounds truth = smr.bounds;

            // Three readings of the baked coordinates: renderer-local with the full transform,
            // already in world space, or local without scale.
            var optionTransforms = new (string Name, Func<Vector3, Vector3> Transform)[]
            {
                ("TransformPoint(위치+회전+스케일)", v => t.TransformPoint(v)),
                ("그대로 사용(변환 없음)", v => v),
                ("위치+회전만(스케일 제외)", v => t.position + t.rotation * v),
            };

            (string Name, Vector3[] World, float SizeRatio, float CenterDist, float Score)? best = null;
            foreach (var opt in optionTransforms)
            {
                var worldV = new Vector3[localVertices.Length];
                // Seeded from the first vertex; the caller ensures localVertices is not empty.
                var mn = opt.Transform(localVertices[0]);
                var mx = mn;
                for (int i = 0; i < localVertices.Length; i++)
                {
                    worldV[i] = opt.Transform(localVertices[i]);
                    mn = Vector3.Min(mn, worldV[i]);
                    mx = Vector3.Max(mx, worldV[i]);
                }
                var size = mx - mn;
                var center = (mx + mn) * 0.5f;
                // Both metrics are normalized by the reference diagonal; a near-zero reference
                // makes them infinite, and the acceptance check then rejects them.
                float sizeRatio = truth.size.magnitude > 0.0001f ? size.magnitude / truth.size.magnitude : float.PositiveInfinity;
                float centerDist = truth.size.magnitude > 0.0001f ? (center - truth.center).magnitude / truth.size.magnitude : float.PositiveInfinity;
                // Example: a size ratio of 1.1 with a center offset of 0.05 scores 0.15; the lower
                // score wins.
                float score = Mathf.Abs(sizeRatio - 1f) + centerDist;
                Plugin.Log.LogInfo($"[{logTag}:진단] 좌표 변환 후보 '{opt.Name}' — 크기={size}(비율={sizeRatio:F2}), 중심={center}" +
                    $"(기준중심과거리/기준크기={centerDist:F2}), 점수(낮을수록 좋음)={score:F2}.");
                // Strict less-than means the first candidate is taken initially and keeps its
                // place on ties.
                if (best == null || score < best.Value.Score)
                    best = (opt.Name, worldV, sizeRatio, centerDist, score);
            }
            Plugin.Log.LogInfo($"[{logTag}:진단] smr.bounds(정답) 크기={truth.size}, 중심={truth.center} — 채택 기준(크기비율 {1f / maxSizeRatio:F1}~{maxSizeRatio:F1}, 중심오차 {maxCenterDist:F1} 이내).");
            if (best == null) return null;
            // The score only picks the winner; acceptance checks the ratio and the offset
            // separately, so a ratio of 1.8 with an offset of 0.2 passes, while 2.1 fails even
            // with zero offset.
            bool sizeOk = best.Value.SizeRatio >= 1f / maxSizeRatio && best.Value.SizeRatio <= maxSizeRatio;
            if (!sizeOk || best.Value.CenterDist > maxCenterDist)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] 가장 나은 후보 '{best.Value.Name}'도 허용 오차를 벗어남(비율={best.Value.SizeRatio:F2}, 중심오차={best.Value.CenterDist:F2}).");
                return null;
            }
            Plugin.Log.LogInfo($"[{logTag}:진단] 좌표 변환 방식 채택: '{best.Value.Name}'.");
            return best.Value.World;
        }

        /// <summary>
        /// Returns an opaque black texture with white over the UV area of every triangle that has
        /// at least one selected corner, and reports filled versus total triangles.
        /// </summary>
        private static Texture2D BuildMask(Vector2[] uvs, int[] tris, HashSet<int> selected, out int filledTriangles, out int totalTriangles)
        {
            var t = new Texture2D(MaskSize, MaskSize, TextureFormat.RGBA32, mipChain: false);
            var pixels = new Color32[MaskSize * MaskSize];
            var black = new Color32(0, 0, 0, 255);
            // Opaque black means no effect, both as an emission map and under the recolor
            // threshold.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = black;

            filledTriangles = 0;
            totalTriangles = tris.Length / 3;

            // With no whole triangle, each selected vertex's UV gets a dot of radius 4 pixels
            // instead.
            if (tris.Length < 3)
            {
                foreach (int i in selected) StampDot(pixels, uvs[i], radiusPx: 4);
            }
            else
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // A triangle counts if any one corner is selected, which can extend the white
                    // area slightly below the cutoff height.
                    if (!selected.Contains(a) && !selected.Contains(b) && !selected.Contains(c)) continue;
                    FillTriangle(pixels, uvs[a], uvs[b], uvs[c]);
                    filledTriangles++;
                }
            }
            t.SetPixels32(pixels);
            // Uploads the CPU pixel array so that the shader sees the mask.
            t.Apply();
            t.name = "BossAdd_EikthyrHornMask";
            return t;
        }

        // Rasterize one UV triangle into the mask as white pixels.
        private static void FillTriangle(Color32[] pixels, Vector2 uvA, Vector2 uvB, Vector2 uvC)
        {
            // UVs are not wrapped; the bounding box below is clamped to the texture, so only the
            // in-range part of a triangle is drawn.
            var a = new Vector2(uvA.x * MaskSize, uvA.y * MaskSize);
            var b = new Vector2(uvB.x * MaskSize, uvB.y * MaskSize);
            var c = new Vector2(uvC.x * MaskSize, uvC.y * MaskSize);
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x, c.x)), 0, MaskSize - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, b.x, c.x)), 0, MaskSize - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y, c.y)), 0, MaskSize - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, b.y, c.y)), 0, MaskSize - 1);

            // Twice the signed area; a zero value means the three UV points are collinear.
            float area = Cross(a, b, c);
            if (Mathf.Approximately(area, 0f)) return; // degenerate UV triangle — skip

            var white = new Color32(255, 255, 255, 255);
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Each pixel is tested at its center.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    float w0 = Cross(b, c, p);
                    float w1 = Cross(c, a, p);
                    float w2 = Cross(a, b, p);
                    // Accepting all non-negative or all non-positive edge values handles both
                    // windings, and pixels exactly on an edge count as inside.
                    bool inside = (w0 >= 0 && w1 >= 0 && w2 >= 0) || (w0 <= 0 && w1 <= 0 && w2 <= 0);
                    if (inside) pixels[y * MaskSize + x] = white;
                }
            }
        }

        /// <summary>
        /// 2D cross product of (a - o) and (b - o); it is positive when b lies counter-clockwise
        /// from a around o.
        /// </summary>
        private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        /// <summary>
        /// Paints a filled disc; with radius 4, offset (3, 2) is inside since 9 + 4 &lt;= 16, and
        /// (3, 3) is outside since 18 &gt; 16.
        /// </summary>
        private static void StampDot(Color32[] pixels, Vector2 uv, int radiusPx)
        {
            // The center is clamped into the texture; disc pixels that fall outside it are skipped
            // below.
            int cx = Mathf.Clamp(Mathf.RoundToInt(uv.x * MaskSize), 0, MaskSize - 1);
            int cy = Mathf.Clamp(Mathf.RoundToInt(uv.y * MaskSize), 0, MaskSize - 1);
            var white = new Color32(255, 255, 255, 255);
            for (int dy = -radiusPx; dy <= radiusPx; dy++)
            {
                int y = cy + dy;
                if (y < 0 || y >= MaskSize) continue;
                for (int dx = -radiusPx; dx <= radiusPx; dx++)
                {
                    int x = cx + dx;
                    if (x < 0 || x >= MaskSize) continue;
                    if (dx * dx + dy * dy > radiusPx * radiusPx) continue;
                    pixels[y * MaskSize + x] = white;
                }
            }
        }

        /// <summary>
        /// Fallback when the instance material has no '_EmissionColor'/'_EmissionMap' to drive the
        /// mask. Builds a readable copy of the main texture via a temporary RenderTexture blit and
        /// tints only the mask-covered texels, then assigns the copy to the instance material.
        /// </summary>
        private static Texture2D ApplyMainTextureRecolorWithMask(SkinnedMeshRenderer smr, Material instanceMat, Texture2D mask, Color color, float intensity, string logTag)
        {
            Texture2D srcTex = null;
            string srcProp = null;
            foreach (var prop in MainTexProps)
            {
                // The pattern match skips properties that hold textures other than Texture2D.
                if (instanceMat.HasProperty(prop) && instanceMat.GetTexture(prop) is Texture2D t)
                {
                    srcTex = t;
                    srcProp = prop;
                    break;
                }
            }
            if (srcTex == null)
            {
                Plugin.Log.LogWarning($"[{logTag}:진단] 메인 텍스처({string.Join("/", MainTexProps)})를 찾지 못해 재착색 불가.");
                return null;
            }

            // Blitting through a temporary render texture gives a CPU-readable copy even when the
            // source texture is not readable.
            RenderTexture rt = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32);
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // restored afterward.
            RenderTexture prevRT = RenderTexture.active;
            Graphics.Blit(srcTex, rt);
            RenderTexture.active = rt;
            var readable = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, mipChain: false);
            readable.ReadPixels(new Rect(0, 0, srcTex.width, srcTex.height), 0, 0);
            RenderTexture.active = prevRT;
            RenderTexture.ReleaseTemporary(rt);

            // Covered texels take the tint's rgb outright, replacing the texture color rather than
            // blending with it.
            var tint = color * intensity;
            var pixels = readable.GetPixels();
            for (int y = 0; y < readable.height; y++)
            {
                for (int x = 0; x < readable.width; x++)
                {
                    // Maps the texel to the nearest mask pixel; with a 1024-wide texture, x = 256
                    // gives u = 0.25 and mask column round(63.75) = 64.
                    float u = (float)x / readable.width;
                    float v = (float)y / readable.height;
                    var m = mask.GetPixel(Mathf.RoundToInt(u * (MaskSize - 1)), Mathf.RoundToInt(v * (MaskSize - 1)));
                    if (m.r < 0.5f) continue; // white = selected, black = leave alone
                    int idx = y * readable.width + x;
                    pixels[idx] = new Color(tint.r, tint.g, tint.b, pixels[idx].a); // keep the texture's own alpha
                }
            }
            readable.SetPixels(pixels);
            readable.Apply();
            readable.name = srcTex.name + "_BossAddHornRecolor";
            // Only the instance material gets the new copy; the source texture is left as it was.
            instanceMat.SetTexture(srcProp, readable);
            Plugin.Log.LogInfo($"[{logTag}] '{instanceMat.name}' 메인 텍스처({srcProp}) 뿔 마스크 영역 재착색 적용 완료.");
            UnityEngine.Object.Destroy(mask); // no longer needed — color is baked into the new texture
            return readable;
        }

        /// <summary>
        /// Returns the first skinned renderer under root, inactive ones included, whose name
        /// contains 'Deer' in any letter case.
        /// </summary>
        private static SkinnedMeshRenderer FindDeerRenderer(GameObject root)
        {
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(includeInactive: true))
                if (smr.name.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0)
                    return smr;
            return null;
        }

        /// <summary>
        /// Destroys the objects created for this root and forgets its State, so a later Apply with
        /// the same instance ID starts over.
        /// </summary>
        public static void Cleanup(GameObject root)
        {
            if (root == null) return;
            int id = root.GetInstanceID();
            State st;
            if (!s_state.TryGetValue(id, out st)) return;

            if (st.MaskTexture != null) UnityEngine.Object.Destroy(st.MaskTexture);
            if (st.RecoloredTexture != null) UnityEngine.Object.Destroy(st.RecoloredTexture);
            // The instance material is this renderer's private copy from smr.material.
            if (st.InstanceMaterial != null) UnityEngine.Object.Destroy(st.InstanceMaterial);
            s_state.Remove(id);
        }
    }

    // Swallows exceptions thrown from ZNetScene.RemoveObjects and removes m_instances entries whose
    // ZNetView has already been destroyed, so the next call doesn't fail on the same entries.
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    internal static class ZNetSceneRemoveObjectsGuardPatch
    {
        /// <summary>
        /// Resolved once; if the field is not found this is null, and the finalizer then only
        /// swallows the exception.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_instancesField =
            AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// A Harmony finalizer runs after RemoveObjects whether or not it threw; returning null
        /// means no exception propagates.
        /// </summary>
        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, ZNetScene __instance)
        {
            if (__exception == null) return null;

            Plugin.Log.LogWarning($"[진단:RemoveObjects] 예외 포착 — {__exception.GetType().Name}: {__exception.Message}");

            // The cast gives null when the field holds another type, which leads to the same
            // swallow-only path.
            var instances = s_instancesField?.GetValue(__instance) as Dictionary<ZDO, ZNetView>;
            if (instances == null)
            {
                Plugin.Log.LogWarning("[진단:RemoveObjects] m_instances 접근 실패 — 자가치유 불가, 예외만 삼킴");
                return null;
            }

            // Keys are collected first, because removing entries while enumerating the dictionary
            // would throw.
            var phantoms = new List<ZDO>();
            foreach (var kvp in instances)
            {
                // Unity's null check treats destroyed ZNetViews as null, so these entries are the
                // ones pruned.
                if (kvp.Value != null) continue;
                ZDO zdo = kvp.Key;
                int prefab = 0;
                string prefabName = "알수없음";
                // The prefab lookup only feeds the log; failures are caught so pruning can
                // continue.
                try
                {
                    prefab = zdo?.GetPrefab() ?? 0;
                    if (prefab != 0)
                    {
                        var go = __instance.GetPrefab(prefab);
                        prefabName = go != null ? go.name : $"hash={prefab}(미등록)";
                    }
                }
                catch (Exception qe)
                {
                    prefabName = $"조회 실패({qe.GetType().Name})";
                }
                Plugin.Log.LogWarning($"[진단:RemoveObjects] 유령 항목 — zdo={zdo?.m_uid.ToString() ?? "null"} prefab={prefabName}");
                phantoms.Add(zdo);
            }

            foreach (var key in phantoms) instances.Remove(key);
            if (phantoms.Count > 0)
                Plugin.Log.LogWarning($"[진단:RemoveObjects] 유령 항목 {phantoms.Count}개 제거 — 자가치유 완료");

            return null; // swallow
        }
    }
}
