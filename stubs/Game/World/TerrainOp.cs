// Stand-in for the game (not the real game): a terrain operation placed in the world (a level or raise piece,
// a pickaxe's dig): when it wakes it changes the terrain under it and removes itself. TerrainModifier is a
// piece's terrain part, declared only.
using System;
using UnityEngine;

public class TerrainOp : MonoBehaviour
{
    // Set around the activation of inert copies (plan previews): operations that wake meanwhile do nothing.
    public static bool m_forceDisableTerrainOps;

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raiseDelta;
        public float m_raisePower = 1f;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 1f;
        // Cultivates (paints) the ground within m_paintRadius, as a cultivator does.
        internal bool m_cultivate;
        internal float m_paintRadius = 2f;

        // How far the operation reaches: its widest enabled part.
        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Math.Max(r, m_levelRadius);
            if (m_raise) r = Math.Max(r, m_raiseRadius);
            if (m_smooth) r = Math.Max(r, m_smoothRadius);
            if (m_cultivate) r = Math.Max(r, m_paintRadius);
            return r;
        }
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        TerrainComp.ApplyToAll(transform.position, m_settings);
        Destroy(gameObject);
    }
}

public class TerrainModifier : MonoBehaviour
{
}
