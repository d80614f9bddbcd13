// Stand-in for Unity's physics: rigidbodies keep their settings, move by their velocity each physics step and rest on what is below; colliders are
// boxes in their transform's space, and Physics queries find the enabled colliders of live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
        FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class Rigidbody : Component
    {
        [field: SerializeField] public bool isKinematic { get; set; }
        /// <summary>
        /// This value is stored only, because Step never adds gravity. A non-kinematic body with
        /// zero velocity therefore stays put, where in Unity it would fall.
        /// </summary>
        [field: SerializeField] public bool useGravity { get; set; } = true;
        [field: SerializeField] public float mass { get; set; } = 1f;
        [field: SerializeField] public float angularDamping { get; set; } = 0.05f;
        [field: SerializeField] public float maxAngularVelocity { get; set; } = 7f;
        [field: SerializeField] public Vector3 centerOfMass { get; set; }
        [field: SerializeField] public RigidbodyConstraints constraints { get; set; }
        [field: SerializeField] public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 linearVelocity { get; set; }
        /// <summary>
        /// Setting position moves the transform at once. Unity's Rigidbody.position updates the
        /// transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The rotation is applied immediately. Unity applies MoveRotation during the physics step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        /// <summary>One physics step: each non-kinematic body moves by its velocity (no forces); moving down,
        /// it comes to rest on the first solid collider below that is not its own.</summary>
        internal static void Step(float dt)
        {
            foreach (GameObject go in GameObject.Live.ToList())
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.components.ToList())
                        if (c is Rigidbody body && !body.isKinematic && body.linearVelocity != Vector3.zero)
                            body.Move(body.linearVelocity * dt);
        }

        void Move(Vector3 step)
        {
            if (step.y < 0f)
            {
                float drop = -step.y, floor = float.NegativeInfinity;
                Vector3 from = position + Vector3.up * 0.05f;
                var hits = new RaycastHit[16];
                int count = Physics.RaycastNonAlloc(from, Vector3.down, hits, drop + 0.05f, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                    if (!hits[i].collider.transform.IsChildOf(transform)) floor = Mathf.Max(floor, hits[i].point.y);
                if (floor > float.NegativeInfinity)
                {
                    position += new Vector3(step.x, floor - position.y, step.z);
                    linearVelocity = new Vector3(linearVelocity.x, 0f, linearVelocity.z);
                    return;
                }
            }
            position += step;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        [SerializeField] bool isEnabled = true;
        public bool enabled { get => isEnabled; set => isEnabled = value; }
        [field: SerializeField] public bool isTrigger { get; set; }
        /// <summary>The collider's extent in its transform's space.</summary>
        internal virtual Bounds LocalBox => default;

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBox, world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Cast(ray.origin, ray.direction, maxDistance, out hitInfo);

        // Slab test in the collider's space; a ray that starts inside does not hit.
        internal virtual bool Cast(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Bounds box = LocalBox;
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformVector(direction);
            float near = 0f, far = maxDistance, sign = 0f;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < box.min[i] || o[i] > box.max[i]) return false; continue; }
                float enter = (box.min[i] - o[i]) / d[i], exit = (box.max[i] - o[i]) / d[i], side = -1f;
                if (enter > exit) { (enter, exit) = (exit, enter); side = 1f; }
                if (enter > near) { near = enter; axis = i; sign = side; }
                if (exit < far) far = exit;
                if (near > far) return false;
            }
            if (axis < 0) return false;
            Vector3 face = Vector3.zero;
            face[axis] = sign;
            hit = new RaycastHit { point = origin + direction * near, normal = transform.TransformDirection(face).normalized, distance = near, collider = this };
            return true;
        }

        internal virtual bool Overlaps(Vector3 center, float radius)
        {
            Bounds box = LocalBox;
            Vector3 closest = transform.TransformPoint(box.ClosestPoint(transform.InverseTransformPoint(center)));
            return (closest - center).sqrMagnitude <= radius * radius;
        }
    }

    public class BoxCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        /// <summary>
        /// A sphere is treated as its enclosing cube. A ray passing near a corner of that cube hits
        /// here, though in Unity it would miss the sphere.
        /// </summary>
        internal override Bounds LocalBox => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        [field: SerializeField] public Vector3 center { get; set; }
        [field: SerializeField] public float radius { get; set; } = 0.5f;
        [field: SerializeField] public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        [field: SerializeField] public int direction { get; set; } = 1;
        internal override Bounds LocalBox
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                // A capsule is also treated as a box, so its rounded ends are filled out to square
                // corners, unlike Unity's capsule shape.
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
        [field: SerializeField] public bool convex { get; set; }
        /// <summary>
        /// Only the mesh's bounding box is used. Unity tests against the mesh's triangles, or
        /// against their convex hull when convex is set.
        /// </summary>
        internal override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : default;
    }

    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (GameObject go in GameObject.Live.ToList())
            {
                if (!go || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Component c in go.components.ToList())
                    if (c is Collider collider && collider.enabled && (withTriggers || !collider.isTrigger)) yield return collider;
            }
        }

        static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            direction = direction.normalized;
            foreach (Collider c in Colliders(layerMask, triggers))
                if (c.Cast(origin, direction, maxDistance, out RaycastHit hit)) yield return hit;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (count == results.Length) break;
                results[count++] = hit;
            }
            return count;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(start, end) / Mathf.Max(radius, 0.01f)));
            return Colliders(layerMask, queryTriggerInteraction)
                .Any(c => Enumerable.Range(0, steps + 1).Any(i => c.Overlaps(Vector3.Lerp(start, end, i / (float)steps), radius)));
        }
    }
}
