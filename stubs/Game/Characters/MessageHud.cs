// Stand-in for the game (not the real game): on-screen messages (MessageHud): the centre text,
// shown for a few seconds, and the list of small messages at the top left.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Keeps messages as plain text: ShowMessage never uses its icon argument, whereas the game draws
/// that icon beside top-left messages.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    public TMP_Text m_messageCenterText;
    internal float m_centerDuration = 4f;

    private float m_centerTimer;
    private readonly List<string> m_topLeft = new List<string>();

    private void Awake()
    {
        instance = this;
        if (m_messageCenterText == null || !m_messageCenterText.transform.IsChildOf(transform))
        {
            GameObject go = new GameObject("CenterText");
            go.transform.SetParent(transform, false);
            m_messageCenterText = go.AddComponent<TMP_Text>();
        }
        m_messageCenterText.text = "";
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = shown;
            m_centerTimer = m_centerDuration;
        }
        else
        {
            m_topLeft.Add(shown);
            if (m_topLeft.Count > 20) m_topLeft.RemoveAt(0);
        }
    }

    private void Update()
    {
        if (m_centerTimer <= 0f) return;
        m_centerTimer -= Time.deltaTime;
        if (m_centerTimer <= 0f) m_messageCenterText.text = "";
    }
}
