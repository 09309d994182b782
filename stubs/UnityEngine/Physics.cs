// Stand-in for the game engine's physics (UnityEngine): colliders are world axis-aligned boxes;
// each fixed step moves the loose rigidbodies (gravity, damping; slow ones with no force rest),
// pushes them out of the solid colliders that have no rigidbody, and sends the trigger and
// collision messages. Overlap and ray queries test the same boxes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse }

    internal struct Box
    {
        public Vector3 min, max;
        public Box(Vector3 min, Vector3 max) { this.min = min; this.max = max; }
        public Vector3 center => (min + max) / 2;
        public Vector3 Clamp(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public bool Touches(Box o, float tolerance) =>
            min.x <= o.max.x + tolerance && o.min.x <= max.x + tolerance && min.y <= o.max.y + tolerance &&
            o.min.y <= max.y + tolerance && min.z <= o.max.z + tolerance && o.min.z <= max.z + tolerance;
    }

    public class Collider : Component
    {
        private static int count;
        internal readonly int id = ++count;
        [SerializeField] internal bool m_Enabled = true;
        public bool isTrigger;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Vector3 ClosestPoint(Vector3 position) => bounds.Clamp(position);

        internal virtual Vector3 Middle => Vector3.zero;
        internal virtual Vector3 Half(Quaternion rotation) => Vector3.zero;
        internal Box bounds
        {
            get
            {
                Vector3 c = transform.TransformPoint(Middle), e = Half(transform.rotation);
                return new Box(c - e, c + e);
            }
        }

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Vector3 Middle => center;
        internal override Vector3 Half(Quaternion r) => Abs(r * new Vector3(size.x / 2, 0, 0))
            + Abs(r * new Vector3(0, size.y / 2, 0)) + Abs(r * new Vector3(0, 0, size.z / 2));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Vector3 Middle => center;
        internal override Vector3 Half(Quaternion r) => Vector3.one * radius;
    }

    /// <summary>Its axis is the object's up.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2;
        internal override Vector3 Middle => center;
        internal override Vector3 Half(Quaternion r) =>
            Abs(r * Vector3.up * Math.Max(0, height / 2 - radius)) + Vector3.one * radius;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        public float mass = 1, linearDamping;
        private Vector3 velocity;
        internal bool pushed;
        public Vector3 linearVelocity { get => velocity; set => velocity = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            pushed |= force != Vector3.zero;
            velocity += mode switch
            {
                ForceMode.Force => force / mass * Time.fixedDeltaTime,
                _ => force / mass
            };
        }

        /// <summary>
        /// The position is ignored, so a force away from the centre adds no spin here; Unity also
        /// applies the torque that such a force produces.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    }

    /// <summary>
    /// An empty body: no spring force pulls anything here, unlike Unity's SpringJoint.
    /// </summary>
    public class SpringJoint : Component { }

    public struct ContactPoint { public Vector3 point; }

    public class Collision
    {
        public Collider collider { get; internal set; }
        public ContactPoint[] contacts { get; internal set; }
        public GameObject gameObject => collider.gameObject;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        private const float Touching = 0.01f;
        private static Dictionary<long, (Collider a, Collider b)> touching = new Dictionary<long, (Collider, Collider)>();

        private static List<Collider> Live() => Engine.Find<Collider>().Where(c => c.m_Enabled).ToList();
        private static bool InMask(Collider c, int mask) => (mask & (1 << c.gameObject.layer)) != 0;

        internal static void Simulate()
        {
            float dt = Time.fixedDeltaTime;
            var colliders = Live();
            var bodyOf = colliders.ToDictionary(c => c, c => c.attachedRigidbody);
            var solids = colliders.Where(c => !c.isTrigger && bodyOf[c] == null).ToList();
            var own = colliders.Where(c => !c.isTrigger && bodyOf[c] != null).ToLookup(c => bodyOf[c]);
            foreach (var body in Engine.Find<Rigidbody>().ToList())
            {
                if (body.isKinematic) continue;
                Vector3 v = body.linearVelocity;
                // Gravity is fixed at 9.81 downward here rather than read from a settable
                // Physics.gravity as in Unity.
                if (body.useGravity) v.y -= 9.81f * dt;
                v *= 1 / (1 + body.linearDamping * dt);
                body.transform.position += v * dt;
                foreach (var collider in own[body])
                    foreach (var solid in solids) PushOut(body, collider, solid, ref v);
                // As the engine puts bodies to sleep: slower than 0.1 m/s with no force on it, it rests.
                if (!body.pushed && v.sqrMagnitude < 0.01f) v = Vector3.zero;
                body.pushed = false;
                body.linearVelocity = v;
            }
            Contacts(colliders, bodyOf);
        }

        // Moves the body along the axis of least penetration; a shallow overlap from above is a
        // floor, so bodies resting or walking across seams stay on top.
        private static void PushOut(Rigidbody body, Collider own, Collider solid, ref Vector3 v)
        {
            Box a = own.bounds, b = solid.bounds;
            if (!a.Touches(b, -1e-5f)) return;
            Vector3 up = b.max - a.min, down = a.max - b.min, push;
            if (up.y < 0.05f && up.y < down.y) push = new Vector3(0, up.y, 0);
            else
            {
                float px = Math.Min(up.x, down.x), py = Math.Min(up.y, down.y), pz = Math.Min(up.z, down.z);
                if (px <= py && px <= pz) push = new Vector3(up.x < down.x ? up.x : -down.x, 0, 0);
                else if (py <= pz) push = new Vector3(0, up.y < down.y ? up.y : -down.y, 0);
                else push = new Vector3(0, 0, up.z < down.z ? up.z : -down.z);
            }
            body.transform.position += push;
            if (push.x * v.x < 0) v.x = 0;
            if (push.y * v.y < 0) v.y = 0;
            if (push.z * v.z < 0) v.z = 0;
        }

        private static void Contacts(List<Collider> colliders, Dictionary<Collider, Rigidbody> bodyOf)
        {
            var now = new Dictionary<long, (Collider a, Collider b)>();
            var boxes = colliders.Select(c => c.bounds).ToArray();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody ra = bodyOf[a], rb = bodyOf[b];
                    // Any touching pair with different rigidbodies counts, so a kinematic body
                    // against a collider with no rigidbody gets OnCollision messages here, which
                    // Unity does not send.
                    if (ra == rb || !boxes[i].Touches(boxes[j], Touching)) continue;
                    if (a.id > b.id) (a, b) = (b, a);
                    now[(long)a.id << 32 | (uint)b.id] = (a, b);
                }
            var before = touching;
            touching = now;
            foreach (var pair in before) if (!now.ContainsKey(pair.Key)) Notify(pair.Value.a, pair.Value.b, "Exit");
            // A collider that an earlier message of this step disabled starts touching nothing.
            foreach (var pair in now.ToList())
                if (before.ContainsKey(pair.Key)) continue;
                else if (pair.Value.a.m_Enabled && pair.Value.b.m_Enabled) Notify(pair.Value.a, pair.Value.b, "Enter");
                else now.Remove(pair.Key);
        }

        private static void Notify(Collider a, Collider b, string phase)
        {
            bool trigger = a.isTrigger || b.isTrigger;
            Send(a, b, trigger, phase);
            Send(b, a, trigger, phase);
        }

        // To the behaviours of the collider's object and of its rigidbody's object, once each.
        private static void Send(Collider self, Collider other, bool trigger, string phase)
        {
            // Gives one contact point, the point of the other collider's box nearest this box's
            // centre, where Unity reports the actual contact points.
            object arg = trigger ? other : new Collision
            {
                collider = other,
                contacts = new[] { new ContactPoint { point = other.ClosestPoint(self.bounds.center) } }
            };
            string message = (trigger ? "OnTrigger" : "OnCollision") + phase;
            var targets = new List<GameObject> { self.gameObject };
            var body = self.attachedRigidbody;
            if (body && body.gameObject != self.gameObject) targets.Add(body.gameObject);
            foreach (var go in targets)
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var b in go.components.OfType<MonoBehaviour>().ToList())
                        if (!b.destroyed) Engine.Send(b, message, arg);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            Live().Where(c => InMask(c, layerMask) && (c.bounds.Clamp(position) - position).sqrMagnitude <= radius * radius).ToArray();

        /// <summary>
        /// Both Raycast overloads default to all layers, the Ignore Raycast layer included, while
        /// Unity's default mask for Raycast leaves that layer out.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -1) =>
            Raycast(origin, direction, out _, maxDistance, layerMask);

        /// <summary>The nearest box hit; as in the engine, a box that the ray starts inside is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -1)
        {
            hitInfo = default;
            direction = direction.normalized;
            if (direction == Vector3.zero) return false;
            bool found = false;
            foreach (var c in Live())
                if (InMask(c, layerMask) && Slab(c.bounds, origin, direction, out float t)
                    && t <= maxDistance && (!found || t < hitInfo.distance))
                {
                    found = true;
                    hitInfo = new RaycastHit { point = origin + direction * t, distance = t, collider = c };
                }
            return found;
        }

        private static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        private static bool Slab(Box box, Vector3 o, Vector3 d, out float tmin)
        {
            tmin = 0;
            float tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float oi = Axis(o, i), di = Axis(d, i), lo = Axis(box.min, i), hi = Axis(box.max, i);
                if (Math.Abs(di) < 1e-8f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            return tmin > 0;
        }
    }
}
