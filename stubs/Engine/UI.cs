// Stand-in for the engine (not the real engine): UI as plain state: RectTransform, Canvas, CanvasRenderer, Graphic
// and TextMeshPro's TMP_Text. Nothing is laid out or drawn.
using UnityEngine.UI;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
    }

    public class Canvas : Behaviour
    {
        // The outermost canvas among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.m_parent; t != null; t = t.m_parent)
                {
                    Canvas c = t.m_gameObject.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasRenderer : Component
    {
        private float m_alpha = 1f;
        // A running fade (see Graphic.CrossFadeAlpha), evaluated when the alpha is read.
        private float m_fadeFrom, m_fadeTo, m_fadeStart, m_fadeDuration;
        private bool m_fading;

        public void SetAlpha(float alpha)
        {
            m_fading = false;
            m_alpha = alpha;
        }

        public float GetAlpha()
        {
            if (m_fading)
            {
                float t = (Time.time - m_fadeStart) / m_fadeDuration;
                m_alpha = Mathf.Lerp(m_fadeFrom, m_fadeTo, t);
                if (t >= 1f) m_fading = false;
            }
            return m_alpha;
        }

        internal void Fade(float to, float duration)
        {
            if (duration <= 0f)
            {
                SetAlpha(to);
                return;
            }
            m_fadeFrom = GetAlpha();
            m_fadeTo = to;
            m_fadeStart = Time.time;
            m_fadeDuration = duration;
            m_fading = true;
        }
    }
}

namespace UnityEngine.UI
{
    // A UI element: it lives under a Canvas, has a RectTransform and a CanvasRenderer.
    public class Graphic : MonoBehaviour
    {
        // The nearest Canvas among this object and its parents.
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        public RectTransform rectTransform => m_gameObject.EnsureRectTransform();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                return r != null ? r : m_gameObject.AddComponent<CanvasRenderer>();
            }
        }

        // Time is never scaled in the stand-in, so ignoreTimeScale changes nothing.
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.Fade(alpha, duration);
        }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow }
    public enum TextAlignmentOptions { Top, Center }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Top;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool richText { get; set; } = true;
    }
}
