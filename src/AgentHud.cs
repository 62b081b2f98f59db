/*
 * Mirrors the agent's status line on screen. Each call polls Actions.StatusLine and holds any end
 * message for four seconds of unscaled time. It then shows the live status, or that held message,
 * in a text object cloned lazily from the message HUD's centre text. When there is nothing to
 * show, the clone is hidden but kept for reuse.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimMCP
{
    // The agent's status, drawn at the top of the screen: a copy of MessageHud's centre text,
    // anchored at the top edge instead of dead-centre.
    internal static class AgentHud
    {
        private static readonly Vector2 Size = new Vector2(1600f, 60f);
        private const float EndShowSeconds = 4f;
        private const float FontScale = 0.6f;
        private const float TopMargin = 80f;

        private static TMP_Text _text;
        private static string _end;
        private static float _endUntil;

        public static void Update()
        {
            string end;
            string status = Actions.StatusLine(out end);
            // Unscaled time keeps the four-second window running even while the game's time scale
            // is changed or paused.
            if (end != null)
            {
                _end = end;
                _endUntil = Time.unscaledTime + EndShowSeconds;
            }
            // A live status always wins over the held end message. For example, an end message
            // arriving at t=10 fills otherwise empty status until t=14.
            if (status == null && _end != null && Time.unscaledTime < _endUntil) status = _end;

            bool visible = status != null && ModConfig.HudAgentStatus
                && Player.m_localPlayer != null && Hud.instance != null && Hud.instance.IsVisible();
            if (!visible)
            {
                if (_text != null && _text.gameObject.activeSelf) _text.gameObject.SetActive(false);
                return;
            }
            // If the message HUD is not ready yet, Create fails and the next call tries again.
            if (_text == null && !Create()) return;
            if (!_text.gameObject.activeSelf) _text.gameObject.SetActive(true);
            if (_text.text != status) _text.text = status;
        }

        private static bool Create()
        {
            var source = MessageHud.instance != null ? MessageHud.instance.m_messageCenterText : null;
            if (source == null || source.canvas == null) return false;
            _text = Object.Instantiate(source, source.canvas.rootCanvas.transform);
            _text.name = "valheimmcp_agent_status";
            // With pivot and anchors at top centre, the -80 offset puts the text's top edge 80
            // units below the screen's top.
            _text.rectTransform.pivot = new Vector2(0.5f, 1f);
            _text.rectTransform.anchorMin = _text.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _text.rectTransform.sizeDelta = Size;
            _text.rectTransform.anchoredPosition = new Vector2(0f, -TopMargin);
            _text.enableAutoSizing = false;
            // For example, a centre font of 40 gives 24.
            _text.fontSize = source.fontSize * FontScale;
            _text.alignment = TextAlignmentOptions.Top;
            _text.overflowMode = TextOverflowModes.Overflow;
            // A zero-length cross-fade to 1 forces full opacity at once, whatever fade state the
            // text was cloned in.
            _text.canvasRenderer.SetAlpha(1f);
            _text.CrossFadeAlpha(1f, 0f, true);
            return true;
        }
    }
}
