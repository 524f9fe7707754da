// Stand-in for the Unity engine (assembly UnityEngine): colliders, ray casts and overlap tests
// against box and mesh colliders, rigidbodies and joints. No simulation runs; bodies stay where
// their callers put them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // Local-space box of the collider: its own box, or the box around a mesh.
        internal abstract bool LocalBox(out Vector3 lo, out Vector3 hi);

        // Distance along a unit ray to the first entry into this collider, or NaN.
        internal virtual float Cast(Vector3 origin, Vector3 dir)
        {
            if (!LocalBox(out Vector3 lo, out Vector3 hi)) return float.NaN;
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            Vector3 o = w2l.MultiplyPoint3x4(origin), d = w2l.MultiplyVector(dir);
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x, lo.y, lo.z }, his = { hi.x, hi.y, hi.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < los[i] || os[i] > his[i]) return float.NaN;
                    continue;
                }
                float a = (los[i] - os[i]) / ds[i], b = (his[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            if (near > far || far < 0) return float.NaN;
            // An origin inside the box gives a hit at distance 0 here; Unity's ray casts do not
            // detect a collider that holds the origin.
            return Math.Max(near, 0f);
        }

        internal bool Overlaps(Vector3 centre, float radius)
        {
            // For a mesh the test uses the box around its vertices, so it can report overlaps that
            // Unity, testing the mesh itself, would not.
            if (!LocalBox(out Vector3 lo, out Vector3 hi)) return false;
            Vector3 c = transform.InverseTransformPoint(centre);
            var nearest = new Vector3(Mathf.Clamp(c.x, lo.x, hi.x), Mathf.Clamp(c.y, lo.y, hi.y), Mathf.Clamp(c.z, lo.z, hi.z));
            return (transform.TransformPoint(nearest) - centre).sqrMagnitude <= radius * radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
        {
            lo = center - size / 2f;
            hi = center + size / 2f;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override bool LocalBox(out Vector3 lo, out Vector3 hi)
        {
            lo = hi = Vector3.zero;
            if (sharedMesh == null || sharedMesh.vertices.Length == 0) return false;
            Vector3[] v = sharedMesh.vertices;
            lo = new Vector3(v.Min(p => p.x), v.Min(p => p.y), v.Min(p => p.z));
            hi = new Vector3(v.Max(p => p.x), v.Max(p => p.y), v.Max(p => p.z));
            return true;
        }

        // Ray against every triangle of the mesh, in world space (Moller-Trumbore).
        internal override float Cast(Vector3 origin, Vector3 dir)
        {
            if (sharedMesh == null) return float.NaN;
            Vector3[] w = sharedMesh.vertices.Select(transform.TransformPoint).ToArray();
            float best = float.NaN;
            for (int s = 0; s < sharedMesh.subMeshCount; s++)
            {
                int[] t = sharedMesh.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = w[t[i]], e1 = w[t[i + 1]] - a, e2 = w[t[i + 2]] - a, p = Vector3.Cross(dir, e2);
                    float det = Vector3.Dot(e1, p);
                    // Only near-flat triangles are skipped, so back faces count as hits; Unity's
                    // mesh ray casts ignore back faces by default.
                    if (Math.Abs(det) < 1e-9f) continue;
                    Vector3 o = origin - a, q = Vector3.Cross(o, e1);
                    float u = Vector3.Dot(o, p) / det, v = Vector3.Dot(dir, q) / det, d = Vector3.Dot(e2, q) / det;
                    if (u < 0 || v < 0 || u + v > 1 || d < 0) continue;
                    if (float.IsNaN(best) || d < best) best = d;
                }
            }
            return best;
        }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                float d = c.Cast(origin, dir);
                if (!float.IsNaN(d) && d <= maxDistance)
                    hits.Add(new RaycastHit { distance = d, collider = c });
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
                if (n < results.Length && c.Overlaps(position, radius)) results[n++] = c;
            return n;
        }
    }

    public class Rigidbody : Component
    {
        Vector3 pos;
        bool synced;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // The body's own position, taken from its transform at each physics step; setting it moves
        // the transform too.
        public Vector3 position
        {
            get => synced ? pos : transform.position;
            set { pos = value; synced = true; transform.position = value; }
        }
        internal void Sync() { pos = transform.position; synced = true; }
    }

    public class FixedJoint : Component
    {
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
    }
}
