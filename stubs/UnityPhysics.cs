// Stand-in for the Unity engine's physics queries (UnityEngine): rays, lines, sphere and capsule
// sweeps against the enabled box and capsule colliders of active objects. Triggers are skipped
// when asked, layer masks are honoured, and a sweep that starts inside a collider ignores it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Physics queries test every enabled box and capsule collider on active objects, one collider
    /// at a time. Each collider's Cast returns a hit distance and a normal. Sweep filters the
    /// colliders by layer mask and trigger setting, and the public queries keep the nearest hit, or
    /// for capsules the nearest hit on each collider.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Unity returns the attached Rigidbody's transform when the collider has one; this stub
        /// always returns the collider's own transform.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 center;

        /// <summary>Where a ray, widened by radius, first enters this collider; t is in units of direction.</summary>
        internal abstract bool Cast(Vector3 origin, Vector3 direction, float radius, out float t, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float t, out Vector3 normal)
        {
            // In the box's own space the ray stays a ray with the same parameter, so the slab test
            // can run on an axis-aligned box grown by the radius.
            Transform box = transform;
            Vector3 o = box.InverseTransformPoint(origin), d = box.InverseTransformPoint(origin + direction) - o, scale = box.lossyScale;
            float[] oo = { o.x - center.x, o.y - center.y, o.z - center.z }, dd = { d.x, d.y, d.z };
            float[] half = { size.x / 2 + radius / Math.Abs(scale.x), size.y / 2 + radius / Math.Abs(scale.y), size.z / 2 + radius / Math.Abs(scale.z) };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1; float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dd[i]) < 1e-9f) { if (Math.Abs(oo[i]) > half[i]) { t = 0; normal = default; return false; } continue; }
                float a = (-half[i] - oo[i]) / dd[i], b = (half[i] - oo[i]) / dd[i];
                if (Math.Min(a, b) > enter) { enter = Math.Min(a, b); axis = i; side = -Math.Sign(dd[i]); }
                exit = Math.Min(exit, Math.Max(a, b));
            }
            var local = new Vector3(axis == 0 ? side : 0, axis == 1 ? side : 0, axis == 2 ? side : 0);
            normal = (box.rotation * local).normalized;
            t = Math.Max(0f, enter);
            // Within a millimetre of the surface counts as touching it from outside.
            return axis >= 0 && enter <= exit && enter >= -1e-3f / Math.Max(1e-6f, direction.magnitude);
        }
    }

    /// <summary>
    /// This capsule always runs along its local y axis, while Unity's CapsuleCollider can also lie
    /// along x or z through its direction setting.
    /// </summary>
    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;

        internal override bool Cast(Vector3 origin, Vector3 direction, float radius, out float t, out Vector3 normal)
        {
            float scale = Math.Max(Math.Abs(transform.lossyScale.x), Math.Abs(transform.lossyScale.z)), r = this.radius * scale + radius;
            float half = Math.Max(0f, height / 2 - this.radius) * Math.Abs(transform.lossyScale.y);
            Vector3 mid = transform.TransformPoint(center), axis = transform.rotation * Vector3.up;
            Vector3 a = mid - axis * half, b = mid + axis * half;
            t = 0f; normal = default;
            // A ray against the capsule's body (an infinite cylinder cut at both ends) and against
            // the spheres at its ends; the nearest entry ahead wins.
            Vector3 ab = b - a, ao = origin - a;
            if (Distance(origin, a, b) < r - 1e-3f) return false;
            float abab = Vector3.Dot(ab, ab), abd = Vector3.Dot(ab, direction), abao = Vector3.Dot(ab, ao);
            float qa = abab - abd * abd, qb = abab * Vector3.Dot(direction, ao) - abao * abd, qc = abab * Vector3.Dot(ao, ao) - abao * abao - r * r * abab;
            float h = qb * qb - qa * qc, best = float.PositiveInfinity;
            if (qa > 1e-9f && h >= 0f)
            {
                float body = (-qb - (float)Math.Sqrt(h)) / qa, along = abao + body * abd;
                if (along > 0f && along < abab && body >= -1e-3f) best = body;
            }
            foreach (Vector3 end in new[] { a, b })
            {
                Vector3 oc = origin - end;
                float half2 = Vector3.Dot(direction, oc), h2 = half2 * half2 - Vector3.Dot(oc, oc) + r * r, cap = -half2 - (float)Math.Sqrt(Math.Max(0f, h2));
                if (h2 >= 0f && cap >= -1e-3f) best = Math.Min(best, cap);
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = Math.Max(0f, best);
            Vector3 p = origin + direction * t;
            normal = (p - Closest(p, a, b)).normalized;
            return true;
        }

        private static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float s = ab.sqrMagnitude < 1e-12f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return a + ab * s;
        }

        private static float Distance(Vector3 p, Vector3 a, Vector3 b) { return (p - Closest(p, a, b)).magnitude; }
    }

    public static class Physics
    {
        private static IEnumerable<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            Vector3 unit = direction.normalized;
            if (unit.sqrMagnitude < 0.5f) yield break;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0 || c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if (c.Cast(origin, unit, radius, out float t, out Vector3 normal) && t <= maxDistance)
                    yield return new RaycastHit { distance = t, normal = normal, collider = c, point = origin + unit * t - normal * radius };
            }
        }

        private static bool First(IEnumerable<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return First(Sweep(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Linecast(start, end, out RaycastHit _, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return First(Sweep(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        /// <summary>
        /// The capsule is swept as five spheres along its axis; each collider reports its nearest
        /// hit among them.
        /// </summary>
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // A collider that passes between two of the five spheres is missed when their spacing
            // is more than twice the radius, though Unity's true capsule sweep would report it.
            RaycastHit[] hits = Enumerable.Range(0, 5)
                .SelectMany(i => Sweep(Vector3.Lerp(point1, point2, i / 4f), direction, radius, maxDistance, layerMask, queryTriggerInteraction))
                .GroupBy(h => h.collider).Select(g => g.OrderBy(h => h.distance).First()).Take(results.Length).ToArray();
            hits.CopyTo(results, 0);
            return hits.Length;
        }
    }
}
