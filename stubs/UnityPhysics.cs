// Stand-in for Unity's physics queries, navigation agent and audio source (UnityEngine, UnityEngine.AI).
// No simulation: colliders are boxes that queries test against, and the agent moves only when told to.
using UnityEngine;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
    }

    // An axis-aligned box around its transform's position.
    public class Collider : Component
    {
        public bool enabled = true;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Bounds bounds { get { return new Bounds(transform.position, size); } }
    }

    public static class Physics
    {
        // The ray, widened by the radius, against the enabled colliders on the mask's layers; the nearest hit.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
                                      float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            Vector3 dir = direction * (1f / direction.magnitude);
            foreach (GameObject go in GameObject.all)
            {
                if ((layerMask & (1 << go.layer)) == 0) continue;
                Collider c = go.GetComponent<Collider>();
                if (c == null || !c.enabled) continue;
                Bounds wide = new Bounds(c.bounds.center, c.bounds.size + new Vector3(2f, 2f, 2f) * radius);
                if (wide.IntersectRay(origin, dir, out float d) && d <= maxDistance && d < hitInfo.distance)
                    hitInfo = new RaycastHit { distance = d, collider = c };
            }
            return hitInfo.collider != null;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public bool mute;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool updateRotation = true;
        public bool isOnNavMesh = true;
        public bool hasPath;
        public float speed = 3.5f;

        public void Move(Vector3 offset) { transform.position += offset; }
        public void ResetPath() { hasPath = false; }
    }
}
