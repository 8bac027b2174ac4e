// Stand-in for Unity's Physics (only the members the plugins use): queries against the enabled colliders of
// active objects whose layer is in the mask.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        private const int AllLayers = -1;

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            return Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return OverlapSphere(position, radius, AllLayers);
        }

        // A collider overlaps when the box point nearest the centre lies within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return Colliders(layerMask).Where(c =>
            {
                Vector3 min = c.Min, max = c.Max;
                Vector3 near = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y),
                    Mathf.Clamp(position.z, min.z, max.z));
                return (near - position).sqrMagnitude <= radius * radius;
            }).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = RaycastAll(origin, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault();
            return hitInfo.collider != null;
        }

        // Every box the ray enters within maxDistance (slab test), with the entry point.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask))
            {
                // A ray that starts inside a box enters it at distance 0 and counts as a hit here,
                // unlike Unity, whose raycasts do not detect colliders that contain the origin.
                float enter = 0f, exit = maxDistance;
                Vector3 min = c.Min, max = c.Max;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? min.x : axis == 1 ? min.y : min.z;
                    float hi = axis == 0 ? max.x : axis == 1 ? max.y : max.z;
                    if (Mathf.Abs(v) < 1e-8f)
                    {
                        if (o < lo || o > hi)
                        {
                            enter = float.MaxValue;
                        }
                        continue;
                    }
                    float t0 = (lo - o) / v, t1 = (hi - o) / v;
                    enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                    exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                }
                if (enter <= exit)
                {
                    hits.Add(new RaycastHit { collider = c, point = origin + d * enter, distance = enter });
                }
            }
            return hits.ToArray();
        }
    }
}
