// Stand-in for Unity's physics (no simulation runs here): Rigidbody holds its state, and Physics
// queries the live scene: every active Collider is a sphere of `radius` around its transform's
// position. As in Unity, the nearest hit within maxDistance wins, colliders on layers outside the mask
// are skipped, and a collider the ray (or cast sphere) already starts inside is not hit.
// Layers are a fixed name table of this stand-in (LayerMask.NameToLayer gives a prefab its layer).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        [field: SerializeField] public bool isKinematic { get; set; }
        [field: SerializeField] public Vector3 linearVelocity { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>Stand-in: every collider is a sphere of this radius (world units) around transform.position.</summary>
        public float radius = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "character", "character_net", "character_ghost", "player", "piece", "terrain", "static_solid", "item",
            "vehicle", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
        };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
                if (NameToLayer(layerName) is int layer and >= 0) mask |= 1 << layer;
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(ray, 0f, out hitInfo, maxDistance, layerMask);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Cast(ray, radius, out hitInfo, maxDistance, layerMask);

        private static bool Cast(Ray ray, float castRadius, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 origin = ray.origin, dir = ray.direction.normalized;
            if (dir == Vector3.zero) return false;
            bool found = false;
            foreach (Collider collider in GameObject.s_scene.ToArray().SelectMany(g => g.GetComponentsInChildren<Collider>()))
            {
                if (collider.destroyed || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // Ray against a sphere grown by the cast radius: |origin + dir*t - center| = r.
                Vector3 center = collider.transform.position, m = origin - center;
                float r = collider.radius + castRadius, b = Vector3.Dot(m, dir), c = Vector3.Dot(m, m) - r * r;
                if (c <= 0f) continue;
                float disc = b * b - c;
                if (disc < 0f) continue;
                float t = -b - MathF.Sqrt(disc);
                if (t < 0f || t > maxDistance || found && t >= hitInfo.distance) continue;
                Vector3 at = origin + dir * t;
                Vector3 point = castRadius > 0f ? center + (at - center).normalized * collider.radius : at;
                hitInfo = new RaycastHit { collider = collider, point = point, distance = t };
                found = true;
            }
            return found;
        }
    }
}
