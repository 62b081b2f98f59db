// Stand-in for the game (not the real game): a list of effect prefabs spawned together (EffectList).
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    internal class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    internal EffectData[] m_effectPrefabs = new EffectData[0];

    // Spawns every enabled prefab at the point and returns the new objects.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default(ZDOID))
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
