/*
 * Measures how far an object is from the player's eye and whether it is within interaction reach.
 * This serves both the guards before a use and the distances a piece action reports. Both paths share
 * one collider-based distance, and only InRange adds the reach limit and the Hoverable offset.
 */
namespace ValheimMCP
{
    // Reach for Interactable.Interact/UseItem: the eye to the nearest enabled collider
    // against Player.m_maxInteractDistance plus the Hoverable's own offset — a piece declares
    // a different access distance through it.
    //
    // Collider.ClosestPoint does not work on a non-convex MeshCollider, so those fall back to
    // the closest point of their bounds.
    internal static class InteractReach
    {
        // Whether the target lies within the player's reach; the distance and the reach
        // are handed back for the caller's message.
        public static bool InRange(Player p, UnityEngine.GameObject target,
            out float distance, out float reach)
        {
            // Without an eye transform, the player's own position stands in as the origin.
            var eye = p.m_eye != null ? p.m_eye.position : p.transform.position;
            distance = Distance(eye, target);
            // The Hoverable is sought in the target and its children first, then in its parents.
            // With m_maxInteractDistance 2 and an offset of 1, a collider surface 2.5 m away is in
            // range.
            var hoverable = target.GetComponentInChildren<Hoverable>() ?? target.GetComponentInParent<Hoverable>();
            reach = p.m_maxInteractDistance + (hoverable != null ? hoverable.GetHoverOffset() : 0f);
            return distance < reach;
        }

        // The nearest-collider distance from the eye that a piece action reports: no reach, no offset.
        public static float FromEye(Player p, UnityEngine.GameObject target) =>
            Distance(p.m_eye != null ? p.m_eye.position : p.transform.position, target);

        // ClosestPoint where it is exact, bounds elsewhere.
        static float Distance(UnityEngine.Vector3 eye, UnityEngine.GameObject target)
        {
            var best = float.PositiveInfinity;
            foreach (var c in target.GetComponentsInChildren<UnityEngine.Collider>())
            {
                if (!c.enabled) continue;
                var closest = c is UnityEngine.MeshCollider mesh && !mesh.convex
                    ? c.bounds.ClosestPoint(eye) : c.ClosestPoint(eye);
                best = UnityEngine.Mathf.Min(best, UnityEngine.Vector3.Distance(eye, closest));
            }
            // With no enabled collider, the object's transform position is measured instead, so
            // the distance is still finite.
            return float.IsInfinity(best) ? UnityEngine.Vector3.Distance(eye, target.transform.position) : best;
        }
    }
}
