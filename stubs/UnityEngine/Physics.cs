// Stand-in for the Unity engine's physics: plain geometry over the active colliders in the scene.
// Rays are tested against each collider in its own frame; overlaps go by world bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class PhysicMaterial : Object
    {
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;
        [SerializeField] private PhysicMaterial m_Material;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get => m_IsTrigger; set => m_IsTrigger = value; }
        public PhysicMaterial sharedMaterial { get => m_Material; set => m_Material = value; }

        internal bool InScene => IsAlive && m_Enabled && gameObject.activeInHierarchy;

        // World-space axis-aligned bounds.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                foreach (float x in new[] { -1f, 1f })
                foreach (float y in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x, y, z))));
                return b;
            }
        }

        internal abstract Bounds LocalBounds { get; }

        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (!InScene || !Intersect(ray, out hit.distance, out hit.normal) || hit.distance > maxDistance) return false;
            hit.point = ray.GetPoint(hit.distance);
            hit.collider = this;
            return true;
        }

        // Distance along the ray to where it enters; a ray starting inside doesn't hit.
        internal virtual bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Bounds b = LocalBounds;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            distance = 0f;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) return false;
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / d[i], t2 = (b.max[i] - o[i]) / d[i];
                float near = Mathf.Min(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    axis = i;
                    sign = t1 < t2 ? -1f : 1f;
                }
                exit = Mathf.Min(exit, Mathf.Max(t1, t2));
            }
            if (axis < 0 || enter < 0f || enter > exit) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            normal = toLocal.transpose.MultiplyVector(n).normalized;
            distance = enter;
            return true;
        }
    }

    public sealed class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }
        internal override Bounds LocalBounds => new Bounds(m_Center, m_Size);
    }

    public sealed class SphereCollider : Collider
    {
        [SerializeField] private Vector3 m_Center;
        [SerializeField] private float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        internal override Bounds LocalBounds => new Bounds(m_Center, Vector3.one * (2f * m_Radius));

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 s = transform.lossyScale;
            float r = m_Radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3 c = transform.TransformPoint(m_Center);
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), disc = b * b - (oc.sqrMagnitude - r * r);
            distance = -b - Mathf.Sqrt(Mathf.Max(disc, 0f));
            normal = (ray.GetPoint(distance) - c).normalized;
            return disc >= 0f && distance >= 0f;
        }
    }

    public sealed class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private bool m_Convex;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public bool convex { get => m_Convex; set => m_Convex = value; }
        internal override Bounds LocalBounds => m_Mesh != null ? m_Mesh.bounds : new Bounds();

        /// <summary>
        /// m_Convex is ignored here: rays test the mesh's own triangles and hit them from either
        /// side. Unity tests a convex collider against the mesh's convex hull, and by default it
        /// reports no hits on the back faces of a non-convex mesh.
        /// </summary>
        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            if (m_Mesh == null) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = m_Mesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
            int[] t = m_Mesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                // Moller-Trumbore, both faces.
                Vector3 a = v[t[i]], e1 = v[t[i + 1]] - a, e2 = v[t[i + 2]] - a;
                Vector3 p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-9f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det, d = Vector3.Dot(e2, q) / det;
                if (u < 0f || w < 0f || u + w > 1f || d < 0f || d >= distance) continue;
                distance = d;
                normal = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(normal, ray.direction) > 0f) normal = -normal;
            }
            return !float.IsPositiveInfinity(distance);
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            // Layer names come from a fixed table here, and the unlisted slots are null. Unity
            // reads them from the project's layer settings.
            string[] table =
            {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null,
                "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
                "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume",
                "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle",
            };
            table.CopyTo(Names, 0);
        }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | (1 << l));
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction query) =>
            EngineHost.Colliders.ToList().Where(c => c.InScene && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        // The hits come in no particular order, as in the engine.
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (count < results.Length && c.Raycast(ray, out RaycastHit hit, maxDistance)) results[count++] = hit;
            return count;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // orientation is ignored, and a collider counts if its world axis-aligned bounds touch
            // the unrotated box. Unity rotates the box and tests each collider's actual shape.
            var box = new Bounds(center, halfExtents * 2f);
            return Fill(results, Candidates(mask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)));
        }

        /// <summary>
        /// The sphere is tested against each collider's world axis-aligned bounds, so the empty
        /// corners of those bounds count as hits. Unity tests the collider's actual shape.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, Candidates(layerMask, queryTriggerInteraction)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius));

        private static int Fill(Collider[] results, IEnumerable<Collider> found)
        {
            int count = 0;
            foreach (Collider c in found)
            {
                if (count == results.Length) break;
                results[count++] = c;
            }
            return count;
        }
    }
}
