// Stand-in for the engine's physics: rigidbodies and colliders hold state; queries test box bounds against a flat ground at y = 0.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Velocity and angular velocity are only stored here. Nothing moves the body or applies
        /// gravity, while Unity's simulation moves a non-kinematic Rigidbody by its velocity each
        /// physics step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size / 2f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;
    }

    /// <summary>A collider is its box: size around the transform's position, scaled.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public Bounds bounds => BoundsAt(transform.position);

        internal Bounds BoundsAt(Vector3 position)
        {
            var scale = transform.localScale;
            return new Bounds(position + center, new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        public CapsuleCollider() => size = new Vector3(1f, 2f, 1f);
    }

    public class BoxCollider : Collider { }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The ground is the plane y = 0.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Only the plane y = 0 is hit, layerMask and the trigger setting are ignored, and the
            // hit has no collider. Unity casts against the colliders in the scene.
            hitInfo = default;
            direction = direction.normalized;
            if (direction.y >= 0f || origin.y < 0f) return false;
            float distance = origin.y / -direction.y;
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = origin + direction * distance, normal = Vector3.up, distance = distance };
            return true;
        }

        /// <summary>The nearest enabled, solid collider on the given layers that a sphere moving along the ray touches.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A sphere that already overlaps a box hits it at distance 0, and the hit point is the
            // sphere's centre. Unity skips colliders the sphere starts inside and reports the
            // contact point on the collider's surface.
            hitInfo = default;
            direction = direction.normalized;
            float best = float.MaxValue;
            foreach (var collider in Object.FindObjectsOfType<Collider>().Where(c => c.enabled && !c.isTrigger && (layerMask & (1 << c.gameObject.layer)) != 0))
            {
                var box = collider.bounds;
                var grown = new Bounds(box.center, box.size + Vector3.one * radius * 2f);
                if (!RayBox(origin, direction, grown, out float distance) || distance > maxDistance || distance >= best) continue;
                best = distance;
                var point = origin + direction * distance;
                hitInfo = new RaycastHit { point = point, normal = (point - box.center).normalized, distance = distance, collider = collider };
            }
            return best < float.MaxValue;
        }

        /// <summary>Whether the two colliders' boxes overlap when placed at the given positions, and by how much.</summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            // Both rotations are ignored and the boxes stay axis-aligned, unlike Unity.
            var a = colliderA.BoundsAt(positionA);
            var b = colliderB.BoundsAt(positionB);
            direction = Vector3.zero;
            distance = 0f;
            if (!a.Intersects(b)) return false;
            float x = Math.Min(a.max.x - b.min.x, b.max.x - a.min.x), y = Math.Min(a.max.y - b.min.y, b.max.y - a.min.y), z = Math.Min(a.max.z - b.min.z, b.max.z - a.min.z);
            distance = Math.Min(x, Math.Min(y, z));
            direction = distance == x ? new Vector3(Math.Sign(a.center.x - b.center.x), 0f, 0f) : distance == y ? new Vector3(0f, Math.Sign(a.center.y - b.center.y), 0f) : new Vector3(0f, 0f, Math.Sign(a.center.z - b.center.z));
            return true;
        }

        private static bool RayBox(Vector3 origin, Vector3 direction, Bounds box, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
                float lo = axis == 0 ? box.min.x : axis == 1 ? box.min.y : box.min.z;
                float hi = axis == 0 ? box.max.x : axis == 1 ? box.max.y : box.max.z;
                if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }
}
