// Stand-in for the engine (not the real engine): a camera. Nothing is drawn: rendering clears the
// target texture to the background colour, which is the plainest picture a camera can take.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        // The screen the camera draws to when it has no target texture.
        internal int m_screenWidth = 640, m_screenHeight = 360;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 1f);

        // null draws to the screen.
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : m_screenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : m_screenHeight;

        // The first enabled camera tagged MainCamera in the scene.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public void Render()
        {
            RenderTexture rt = targetTexture;
            if (rt == null) return;
            Color32 bg = backgroundColor;
            for (int i = 0; i < rt.m_pixels.Length; i++) rt.m_pixels[i] = bg;
        }
    }
}
