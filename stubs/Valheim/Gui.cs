// Stand-in for Valheim's small GUI parts: MessageHud, UITooltip, UIGamePad and the Localize component.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The HUD's messages; it keeps every one shown, in order, so the host can read them.
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public readonly List<string> m_shown = new List<string>();

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        m_shown.Add(type + ": " + shown);
    }
}

// The hover text of a GUI element, shown in an instance of m_tooltipPrefab.
public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";

    // The anchor and position say where the game places the window; this stand-in draws none.
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 pos = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

// Shows a gamepad hint beside a button; nothing to show here.
public class UIGamePad : MonoBehaviour
{
}

// Localizes the text of its object when it wakes.
public class Localize : MonoBehaviour
{
    private void Awake()
    {
        TMP_Text text = GetComponent<TMP_Text>();
        if (text != null) text.text = Localization.instance.Localize(text.text);
    }
}
