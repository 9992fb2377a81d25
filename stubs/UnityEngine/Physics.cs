// Stand-in for Unity's physics: bodies and colliders keep their settings; rays meet only the flat ground.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Physics
    {
        /// <summary>Ground height at a point; the game stand-in points this at its ZoneSystem. Unset means height 0.</summary>
        public static Func<Vector3, float> GroundHeight;

        private static float Ground(Vector3 p) => GroundHeight != null ? GroundHeight(p) : 0f;

        /// <summary>Hits the ground when a downward ray reaches it within maxDistance. There are no other colliders.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float above = origin.y - Ground(origin);
            if (dir.y >= 0f || above < 0f) return false;
            float distance = above / -dir.y;
            Vector3 point = origin + dir * distance;
            // One refinement step for ground that is not level between the origin and the point.
            distance = (origin.y - Ground(point)) / -dir.y;
            if (distance < 0f || distance > maxDistance) return false;
            point = origin + dir * distance;
            hitInfo = new RaycastHit { point = point };
            return true;
        }

        /// <summary>True when the segment passes below the ground somewhere along it (sampled).</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask)
        {
            const int Samples = 16;
            for (int i = 0; i <= Samples; i++)
            {
                Vector3 p = Vector3.Lerp(start, end, i / (float)Samples);
                if (p.y < Ground(p)) return true;
            }
            return false;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotation = 112
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate
    }

    /// <summary>Keeps its settings and velocities; moving the body by them is the game stand-in's part.</summary>
    public class Rigidbody : Component
    {
        [SerializeField] private Vector3 m_velocity;
        [SerializeField] private Vector3 m_angularVelocity;
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;

        public Vector3 velocity
        {
            get => m_velocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_velocity = value;
        }

        public Vector3 angularVelocity
        {
            get => m_angularVelocity;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => m_angularVelocity = value;
        }

        /// <summary>The body's position is its transform's.</summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>Places the body at once (Unity moves it on the next physics step).</summary>
        public void MovePosition(Vector3 position)
        {
            transform.position = position;
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Bounds(transform.TransformPoint(center),
                    new Vector3(radius * 2f * scale.x, Mathf.Max(height, radius * 2f) * scale.y, radius * 2f * scale.z));
            }
        }
    }
}
