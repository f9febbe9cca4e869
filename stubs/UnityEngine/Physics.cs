// Stand-in for Unity's physics queries: Collider, BoxCollider, RaycastHit, LayerMask (with the
// game's layer names) and Physics.RaycastAll/SphereCast. There is no simulation; queries
// test rays against every live BoxCollider as an oriented box in world space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    /// <summary>A box of <see cref="size"/> around <see cref="center"/>, both in the transform's local space.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    /// <summary>A set of layers as bits. The game's layer names map to fixed numbers.</summary>
    public struct LayerMask
    {
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5,
            ["effect"] = 8, ["character"] = 9, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12,
            ["ghost"] = 13, ["character_trigger"] = 14, ["static_solid"] = 15, ["piece_nonsolid"] = 16,
            ["character_net"] = 17, ["hitbox"] = 19, ["Default_small"] = 20, ["weapon"] = 22,
            ["smoke"] = 23, ["viewblock"] = 24, ["character_noenv"] = 26, ["vehicle"] = 28,
        };

        /// <summary>The layer's number, or -1 for a name the game does not have.</summary>
        public static int NameToLayer(string layerName) =>
            layerName != null && s_layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        /// <summary>Whether UseGlobal queries hit triggers (Unity's project default is yes).</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Sweeps a sphere along the ray: each box is grown by the radius, so corners count as
        /// square. Boxes the sphere already touches at the start are not hit. The point is where the
        /// sphere's surface meets the box face.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        private static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>All hits, nearest first.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && !triggers) continue;
                if (HitBox(box, origin, radius, dir, maxDistance, out var hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        /// <summary>Slab test in the box's local space. The local ray is the world ray mapped through
        /// the inverse transform, so the ray parameter stays the world distance.</summary>
        private static bool HitBox(BoxCollider box, Vector3 origin, float radius, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = box.transform;
            Vector3 lo = t.InverseTransformPoint(origin);
            Vector3 ld = t.InverseTransformPoint(origin + dir) - lo;
            Vector3 scale = t.lossyScale;
            float[] o = { lo.x, lo.y, lo.z }, d = { ld.x, ld.y, ld.z };
            float[] c = { box.center.x, box.center.y, box.center.z };
            float[] h = { Math.Abs(box.size.x) * 0.5f, Math.Abs(box.size.y) * 0.5f, Math.Abs(box.size.z) * 0.5f };
            float[] s = { scale.x, scale.y, scale.z };

            float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(s[i]) < 1e-9f) return false;
                float half = h[i] + radius / Math.Abs(s[i]);
                float min = c[i] - half, max = c[i] + half;
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min || o[i] > max) return false;
                    continue;
                }
                float t1 = (min - o[i]) / d[i], t2 = (max - o[i]) / d[i];
                // Entering through the min face means travelling along +axis, so that face looks along -axis.
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                // A mirrored axis (negative scale) flips which way that face looks in the world.
                if (near > tEnter) { tEnter = near; axis = i; side = (d[i] > 0 ? -1f : 1f) * Math.Sign(s[i]); }
                if (far < tExit) tExit = far;
            }
            // Missed, behind, too far, or starting inside (which does not count as a hit).
            if (axis < 0 || tEnter > tExit || tEnter < 0f || tEnter > maxDistance) return false;

            Vector3 localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 normal = (t.rotation * (localAxis * side)).normalized;
            hit.distance = tEnter;
            hit.normal = normal;
            hit.point = origin + dir * tEnter - normal * radius;
            hit.collider = box;
            return true;
        }
    }
}
