// Stand-in for the game (not the real game): how sheltered a point is: 17 rays (up, the eight compass
// directions level and rising) cast from half a metre out to 30 m against solid colliders, and whether
// something other than a leaky piece is straight above.
using UnityEngine;

public static class Cover
{
    private const float RayDistance = 30f;
    private const float MinDistance = 0.5f;

    private static readonly Vector3[] Rays =
    {
        new Vector3(0f, 1f, 0f),
        new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
        new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f),
        new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(0f, 1f, 1f), new Vector3(0f, 1f, -1f),
        new Vector3(-1f, 1f, -1f), new Vector3(1f, 1f, -1f), new Vector3(-1f, 1f, 1f), new Vector3(1f, 1f, 1f),
    };

    private static int s_mask;
    private static readonly RaycastHit[] s_roofHits = new RaycastHit[128];

    // coverPercentage is the share of the rays that hit something, 0 to 1.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof)
    {
        if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        int blocked = 0;
        foreach (Vector3 dir in Rays)
        {
            if (Physics.Raycast(startPos + dir * MinDistance, dir.normalized, out RaycastHit hit, RayDistance - MinDistance, s_mask))
                blocked++;
        }
        coverPercentage = (float)blocked / Rays.Length;
        underRoof = false;
        int n = Physics.SphereCastNonAlloc(startPos, 0.1f, Vector3.up, s_roofHits, 100f, s_mask);
        for (int i = 0; i < n; i++)
        {
            Collider c = s_roofHits[i].collider;
            if (c != null && !c.gameObject.CompareTag("leaky"))
            {
                underRoof = true;
                break;
            }
        }
    }
}
