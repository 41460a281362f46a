// Stand-in for the game's HUD pieces: MessageHud (the messages shown to the player, kept in
// m_shown for the host program to print), EnemyHud (a name and health bars over each other
// character, refreshed each frame), GuiBar, and the popups (UnifiedPopup, WarningPopup).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    /// <summary>Stand-in only: every message shown, oldest first, as "Center: text".</summary>
    public static readonly List<string> m_shown = new List<string>();

    public TMP_Text m_messageCenterText;

    private void Awake()
    {
        instance = this;
        var center = new GameObject("CenterMessage", typeof(RectTransform));
        center.transform.SetParent(transform, false);
        m_messageCenterText = center.AddComponent<TMP_Text>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAlways = false)
    {
        string shown = Localization.instance.Localize(text) + (type == MessageType.TopLeft && amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center) m_messageCenterText.text = shown;
        m_shown.Add(type + ": " + shown);
        Debug.Log("MessageHud " + type + ": " + shown);
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMP_Text m_name;
        public GuiBar m_healthFast;
        public GuiBar m_healthFastFriendly;
        public GuiBar m_healthSlow;
    }

    public static EnemyHud instance;

    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>Each frame: a hud for each other living character, none for those gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character gone in m_huds.Keys.Where(c => c == null || c.IsDead()).ToList())
        {
            Object.Destroy(m_huds[gone].m_gui);
            m_huds.Remove(gone);
        }
        // Every other living character gets a hud here, however far away it is. The game shows
        // huds only within a set distance of the player.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == player || character.IsDead()) continue;
            if (!m_huds.TryGetValue(character, out HudData hud)) m_huds[character] = hud = Build(character);
            hud.m_name.text = character is Player other ? other.GetPlayerName() : character.m_name;
            hud.m_healthSlow.SetValue(character.m_health);
        }
    }

    private HudData Build(Character character)
    {
        var gui = new GameObject("hud " + character.name, typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        GameObject name = new GameObject("Name", typeof(RectTransform));
        name.transform.SetParent(gui.transform, false);
        return new HudData
        {
            m_character = character,
            m_gui = gui,
            m_name = name.AddComponent<TMP_Text>(),
            m_healthFast = Bar(gui, "HealthFast"),
            m_healthFastFriendly = Bar(gui, "HealthFastFriendly"),
            m_healthSlow = Bar(gui, "HealthSlow"),
        };
    }

    private static GuiBar Bar(GameObject gui, string label)
    {
        var bar = new GameObject(label, typeof(RectTransform));
        bar.transform.SetParent(gui.transform, false);
        return bar.AddComponent<GuiBar>();
    }
}

public class GuiBar : MonoBehaviour
{
    private static readonly Color BarColor = new Color(1f, 0.2f, 0.1f, 1f);

    public Color m_color = BarColor;
    public float m_value;

    public void SetValue(float value) => m_value = value;

    public void SetColor(Color color) => m_color = color;

    public void ResetColor() => m_color = BarColor;
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;

    /// <summary>Stand-in only: every popup pushed, oldest first.</summary>
    public static readonly List<PopupBase> m_pushed = new List<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsAvailable() => instance != null;

    public static void Push(PopupBase popup)
    {
        m_pushed.Add(popup);
        Debug.Log("Popup: " + popup);
    }
}

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
}

public class WarningPopup : PopupBase
{
    public readonly string m_header;
    public readonly string m_text;

    /// <summary>
    /// The OK callback is never kept or called in this stub. The game's popup calls it when OK is
    /// pressed.
    /// </summary>
    public WarningPopup(string header, string text, PopupButtonCallback okButtonPressedCallback, bool localizeText = true)
    {
        m_header = localizeText ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
    }

    public override string ToString() => m_header + ": " + m_text;
}
