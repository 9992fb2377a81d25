/*
 * Draws a flat, semi-transparent disc on the ground that grows from zero to a maximum radius over
 * a set duration and then destroys its own GameObject. Init must run right after the component is
 * added: it snaps the object to the ground, attaches the unit disc mesh shared by all instances
 * and gives the renderer its own material and colour. Each Update sets a uniform scale equal to
 * the radius from ExpandingRingVFX.GetRadiusAtTime, and OnDestroy frees the per-instance material.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace bossadd
{
    /// <summary>
    /// 채움/확대 차징 핀 — 지면에 붙인 원판을 시간에 따라 확대하는 MeshRenderer를 구동.
    /// Shader.Find("Sprites/Default") — Unity 기본 빌트인 셰이더 사용.
    /// </summary>
    internal sealed class TelegraphFillDriver : MonoBehaviour
    {
        private const int CircleSegments = 32;
        private static readonly int s_groundMask = LayerMask.GetMask("terrain", "Default", "static_solid");
        /// <summary>
        /// The ray starts 1.5 above the point and travels 4 down, so ground from 1.5 above to 2.5
        /// below the point is found.
        /// </summary>
        private const float RaycastHeightAbove = 1.5f;
        private const float RaycastMaxDistance = 4f;
        /// <summary>
        /// Added above the hit surface, or above the original height when nothing is hit, so the
        /// disc lies just over the ground rather than inside it.
        /// </summary>
        private const float GroundOffset = 0.06f;

        /// <summary>
        /// Built once on first use and reused by every instance; OnDestroy frees only the material,
        /// not this mesh.
        /// </summary>
        private static Mesh s_unitDiscMesh;

        private float _maxRadius;
        private float _duration;
        private float _elapsed;
        private MeshRenderer _renderer;
        private Material _material;

        /// <summary>렌더러가 있고 활성이며 gameObject.activeInHierarchy인지 여부.</summary>
        public bool FillRendererEnabled => _renderer != null && _renderer.enabled && gameObject.activeInHierarchy;

        public void Init(float maxRadius, Color color, float duration)
        {
            // Both are floored at 0.01 so the division in Update never uses zero and the disc
            // always reaches a positive size.
            _maxRadius = Mathf.Max(0.01f, maxRadius);
            _duration = Mathf.Max(0.01f, duration);

            transform.position = SnapToGround(transform.position);
            // Zero scale hides the disc until the first Update sets its radius.
            transform.localScale = Vector3.zero;

            var meshFilter = gameObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = GetOrBuildUnitDiscMesh();

            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            _material = mr.sharedMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _renderer = mr;

            // Alpha is cut to 45% of the given colour; e.g. an alpha of 1 becomes 0.45.
            var c = new Color(color.r, color.g, color.b, color.a * 0.45f);
            var block = new MaterialPropertyBlock();
            block.SetColor("_Color", c);
            mr.SetPropertyBlock(block);
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(_elapsed / _duration);
            // 차징 완료 시점(t=1)이 곧 최대 리치 — 별도 펄스/여운 없이 파괴로 끝냄.
            float r = ExpandingRingVFX.GetRadiusAtTime(_elapsed, _duration, _maxRadius, 0f);
            // The mesh has radius 1, so a uniform scale of r gives a disc of radius r; the Y scale
            // has no visible effect because all vertices lie at y = 0.
            transform.localScale = Vector3.one * r;

            if (_elapsed >= _duration)
                Object.Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The material was created by this instance in Init, so it has to be destroyed here or
            // it stays in memory after the object is gone.
            if (_material != null) Object.Destroy(_material);
        }

        private static Vector3 SnapToGround(Vector3 pos)
        {
            Vector3 rayOrigin = new Vector3(pos.x, pos.y + RaycastHeightAbove, pos.z);
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, RaycastMaxDistance, s_groundMask))
                return new Vector3(pos.x, hit.point.y + GroundOffset, pos.z);
            return new Vector3(pos.x, pos.y + GroundOffset, pos.z);
        }

        internal static Mesh GetOrBuildUnitDiscMesh()
        {
            if (s_unitDiscMesh != null) return s_unitDiscMesh;

            var mesh = new Mesh { name = "GroundTelegraphUnitDisc" };
            // 정점 0 = 중심, 1..N = 둘레(반지름 1 XZ 평면).
            var verts = new Vector3[CircleSegments + 1];
            var tris = new int[CircleSegments * 3];

            verts[0] = Vector3.zero;
            for (int i = 0; i < CircleSegments; i++)
            {
                // Evenly spaced angles; e.g. i = 8 gives a quarter turn, putting vertex 9 at (0,
                // 0, 1).
                float angle = i / (float)CircleSegments * Mathf.PI * 2f;
                verts[i + 1] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            for (int i = 0; i < CircleSegments; i++)
            {
                // Wraps the last triangle back to the first rim vertex: i = 31 gives next = 0, so
                // that triangle is 0, 32, 1.
                int next = (i + 1) % CircleSegments;
                tris[i * 3] = 0;
                tris[i * 3 + 1] = i + 1;
                tris[i * 3 + 2] = next + 1;
            }

            mesh.vertices = verts;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            // Bounds must match the new vertices so the renderer is culled by the real disc size.
            mesh.RecalculateBounds();

            s_unitDiscMesh = mesh;
            return mesh;
        }
    }
}
