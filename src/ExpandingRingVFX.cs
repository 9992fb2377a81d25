/*
 * Draws a glowing ground ring that grows from a start radius to a maximum radius over a set time
 * and then removes itself. Create spawns a GameObject with an ExpandingRingDriver. The driver's
 * Init builds two stacked LineRenderers and draws the first frame. After that, each Update
 * advances the elapsed time, asks GetRadiusAtTime for the radius, re-samples 64 points around the
 * centre with downward raycasts so the line follows the ground, and pushes those points to both
 * renderers. The driver destroys its object once the duration has passed, and OnDestroy frees the
 * two materials it created.
 */
using UnityEngine;

namespace bossadd
{
    /// <summary>
    /// 중심에서 최대 반경까지 확장하는 발광 링 VFX.
    /// 링 둘레가 지형 높낮이를 따라가 터레인·메시에 붙어 보임.
    /// </summary>
    public static class ExpandingRingVFX
    {
        /// <summary>링 해상도(둘레 점 개수).</summary>
        public const int Segments = 64;

        /// <summary>
        /// Returns the root GameObject placed at pos. Its transform position is the ring centre and
        /// the base height for every ground raycast, and ComputePoints reads it again each frame.
        /// </summary>
        public static GameObject Create(Vector3 pos, float maxRadius, Color color,
            float duration, float startRadius = 0f,
            float raycastHeightAbove = ExpandingRingDriver.DefaultRaycastHeightAbove,
            float raycastMaxDistance = ExpandingRingDriver.DefaultRaycastMaxDistance)
        {
            var go = new GameObject("ExpandingRingVFX");
            go.transform.position = pos;
            var driver = go.AddComponent<ExpandingRingDriver>();
            driver.Init(maxRadius, color, duration, startRadius, raycastHeightAbove, raycastMaxDistance);
            return go;
        }

        /// <summary>
        /// 확장 곡선: r = startRadius + (maxRadius - startRadius) * t^2, t = elapsed / duration (0~1로 고정).
        /// duration이 0 이하면 곧바로 최대 반경.
        /// </summary>
        public static float GetRadiusAtTime(float elapsed, float duration, float maxRadius, float startRadius = 0f)
        {
            // Example: start 0, max 10, duration 2 and elapsed 1 give t = 0.5 and a radius of 10 ×
            // 0.25 = 2.5. The square makes growth slow at first and fastest near the end. When
            // start equals max, the result is that radius for every t.
            float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            return startRadius + (maxRadius - startRadius) * t * t;
        }
    }

    internal sealed class ExpandingRingDriver : MonoBehaviour
    {
        /// <summary>
        /// Lifts each point above the hit surface so the line sits just over it instead of inside
        /// it.
        /// </summary>
        private const float GroundOffset = 0.05f;
        /// <summary>
        /// Layer names are turned into one bitmask once per type, and ground raycasts only hit
        /// colliders on these layers.
        /// </summary>
        private static readonly int s_groundMask = LayerMask.GetMask("terrain", "Default", "static_solid");

        // 레이캐스트 기본 범위: 중심 높이보다 위에서 시작해 아래로 최대 거리까지 지형·메시를 찾음.
        // Create/Init 호출부에서 다른 범위를 넘길 수 있음.
        public const float DefaultRaycastHeightAbove = 100f;
        public const float DefaultRaycastMaxDistance = 300f;

        /// <summary>마지막 ComputePoints() 시점의 링 Y 최소/최대 — 진단 로그 전용(표시 로직에 쓰지 않음).</summary>
        public float LastMinY { get; private set; }
        public float LastMaxY { get; private set; }

        private LineRenderer _glow;
        private LineRenderer _core;
        private float _maxRadius;
        private float _startRadius;
        private float _duration;
        private float _elapsed;
        private Vector3[] _points;
        private Material _glowMaterial;
        private Material _coreMaterial;

        public void Init(float maxRadius, Color color, float duration, float startRadius = 0f,
            float raycastHeightAbove = DefaultRaycastHeightAbove,
            float raycastMaxDistance = DefaultRaycastMaxDistance)
        {
            _maxRadius = maxRadius;
            _startRadius = startRadius;
            // Clamped to at least 0.01 s so the elapsed/duration division in Update is never by
            // zero. A zero or negative duration therefore still ends the ring after about 0.01 s.
            _duration = Mathf.Max(0.01f, duration);
            _points = new Vector3[ExpandingRingVFX.Segments];
            // The raycast ranges must be stored before ComputePoints below, because
            // GetGroundHeight reads them. The field initialisers only matter if Init is never
            // called.
            _raycastHeightAbove = raycastHeightAbove;
            _raycastMaxDistance = raycastMaxDistance;
            // 동일 둘레에 겹쳐 그려지는 두 겹 LineRenderer — 바깥 글로우는 폭 0.9/불투명도 35%,
            // 중심 라인은 폭 0.18/원래 색
            _glow = CreateRing(new Color(color.r, color.g, color.b, color.a * 0.35f), 0.9f);
            _core = CreateRing(color, 0.18f);
            // CreateRing gave each ring its own Material. These references are kept so OnDestroy
            // can destroy them, because materials created in code are not freed along with the
            // GameObject.
            _glowMaterial = _glow.sharedMaterial;
            _coreMaterial = _core.sharedMaterial;

            // Drawing here means the ring is already shown at startRadius before the first Update
            // runs.
            ComputePoints(_startRadius);
            ApplyPoints(_glow);
            ApplyPoints(_core);
        }

        private LineRenderer CreateRing(Color color, float width)
        {
            var go = new GameObject("Ring");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // With loop on, the renderer joins the last point (at 63/64 of a turn) back to the
            // first, which closes the circle.
            lr.loop = true;
            // ComputePoints produces world coordinates, so the child object's own transform does
            // not shift the line.
            lr.useWorldSpace = true;
            lr.positionCount = ExpandingRingVFX.Segments;
            lr.widthMultiplier = width;
            lr.material = new Material(Shader.Find("Sprites/Default"));
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            float radius = ExpandingRingVFX.GetRadiusAtTime(_elapsed, _duration, _maxRadius, _startRadius);
            ComputePoints(radius);
            ApplyPoints(_core);
            ApplyPoints(_glow);

            // Destroying the root also removes both child ring objects, and OnDestroy then frees
            // their materials.
            if (_elapsed >= _duration) Destroy(gameObject);
        }

        private void ComputePoints(float radius)
        {
            Vector3 c = transform.position;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < ExpandingRingVFX.Segments; i++)
            {
                // Angle of point i. With 64 segments, i = 16 gives π/2, which places the point at
                // the centre's z plus the radius.
                float a = (float)i / ExpandingRingVFX.Segments * Mathf.PI * 2f;
                float x = c.x + Mathf.Cos(a) * radius;
                float z = c.z + Mathf.Sin(a) * radius;
                // Each of the 64 points casts its own ray every frame, so the ring follows slopes
                // and steps beneath it.
                float y = GetGroundHeight(x, c.y, z);
                _points[i] = new Vector3(x, y, z);
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            LastMinY = minY;
            LastMaxY = maxY;
        }

        private void ApplyPoints(LineRenderer lr)
        {
            // 이미 파괴된 LineRenderer(씬 전환 등)는 건너뜀.
            if (lr == null) return;
            lr.SetPositions(_points);
        }

        private void OnDestroy()
        {
            if (_glowMaterial != null) Destroy(_glowMaterial);
            if (_coreMaterial != null) Destroy(_coreMaterial);
        }

        private float _raycastHeightAbove = DefaultRaycastHeightAbove;
        private float _raycastMaxDistance = DefaultRaycastMaxDistance;

        private float GetGroundHeight(float x, float fallbackY, float z)
        {
            // The ray starts heightAbove over the centre's height and reaches maxDistance
            // downward. With the defaults it runs from 100 m above to 200 m below the centre.
            Vector3 rayStart = new Vector3(x, fallbackY + _raycastHeightAbove, z);
            if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, _raycastMaxDistance, s_groundMask))
                return hit.point.y + GroundOffset;
            // On a miss, with no collider on the masked layers in range, the point falls back to
            // the centre's height.
            return fallbackY + GroundOffset;
        }
    }
}
