// Stand-in for the engine (not the real engine): materials, shaders, renderers, line renderers and lights as plain
// state; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only names passed to Register are ever found by Find, whereas the engine's Shader.Find can
    /// return any shader included in the build.
    /// </summary>
    public class Shader : Object
    {
        // The engine's built-in shaders that the plugin asks for by name; Register adds more.
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        static Shader()
        {
            Register("Sprites/Default");
            Register("UI/Default");
        }

        internal static Shader Register(string name)
        {
            Shader s;
            if (!s_shaders.TryGetValue(name, out s))
            {
                s = new Shader { m_name = name };
                s_shaders[name] = s;
            }
            return s;
        }

        // null when no shader has that name.
        public static Shader Find(string name)
        {
            Shader s;
            return name != null && s_shaders.TryGetValue(name, out s) ? s : null;
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private int m_renderQueue = -1;
        internal readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

        public Material(Shader shader)
        {
            m_shader = shader;
            m_name = "";
        }

        // A copy of another material: its shader, queue and values.
        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_renderQueue = source.m_renderQueue;
            m_name = source.m_name;
            foreach (KeyValuePair<string, float> kv in source.m_floats) m_floats[kv.Key] = kv.Value;
        }

        // -1 means the shader's own queue.
        public int renderQueue { get { return m_renderQueue; } set { m_renderQueue = value; } }

        public void SetFloat(string name, float value) { m_floats[name] = value; }
    }

    public class Renderer : Component
    {
        private bool m_enabled = true;
        private Material[] m_materials = new Material[0];
        private ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        private bool m_receiveShadows = true;

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

        // The first material slot (null when there is none); setting it fills the first slot.
        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                else m_materials = (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }

        // A copy of the material slots, both ways.
        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public ShadowCastingMode shadowCastingMode { get { return m_shadowCastingMode; } set { m_shadowCastingMode = value; } }
        public bool receiveShadows { get { return m_receiveShadows; } set { m_receiveShadows = value; } }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public int positionCount
        {
            get { return m_positions.Length; }
            set
            {
                Vector3[] p = new Vector3[System.Math.Max(0, value)];
                System.Array.Copy(m_positions, p, System.Math.Min(p.Length, m_positions.Length));
                m_positions = p;
            }
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    /// <summary>
    /// This stub has none of the engine's light settings; it only lets the type be added and looked
    /// up.
    /// </summary>
    public class Light : Behaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// This stub has only Off and On, with the same values as in the engine, which also has
    /// TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}
