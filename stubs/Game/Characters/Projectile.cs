// Stand-in for the game (not the real game): projectiles (Projectile); only the lookup of what a
// struck collider belongs to.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    // The object a hit on this collider counts against: the nearest object at or above it that can
    // take damage, else the networked object it belongs to, else the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        for (Transform t = collider.transform; t != null; t = t.parent)
            foreach (MonoBehaviour b in t.GetComponents<MonoBehaviour>())
                if (b is IDamageable) return t.gameObject;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}
