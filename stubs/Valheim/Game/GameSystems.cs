// Stand-in for the game's small systems the mod reaches: the camera (GameCamera, which captures the
// mouse each frame while playing), the player's controller, input buttons (ZInput), the cursor
// (ZCursor), Utils, Localization (which hands back the text, $-tokens and all: no translations are
// to be had here), the music and audio managers, and the incinerator's lightning with its Aoe.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = gameObject.AddComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        UpdateMouseCapture();
    }

    /// <summary>While playing, the mouse steers the camera: the cursor is locked and hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        if (Player.m_localPlayer == null) return;
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

public class PlayerController : MonoBehaviour
{
    /// <summary>Whether the last frame kept the controls from the character.</summary>
    public bool m_inputBlocked;

    private void Update()
    {
        m_inputBlocked = InInventoryEtc();
    }

    /// <summary>Whether a menu or the inventory has the player's input; none of them is open here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc()
    {
        return false;
    }
}

public static class ZInput
{
    /// <summary>"Use" is the E key; the gamepad buttons are never down here.</summary>
    public static bool GetButtonDown(string name) => name == "Use" && Input.GetKeyDown(KeyCode.E);
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }

    /// <summary>Whether the cursor is shown.</summary>
    public static bool Visible { get; private set; } = true;

    public static void Show() => Visible = true;

    public static void Hide() => Visible = false;
}

public static class Utils
{
    /// <summary>A game object's prefab name: its name without the "(Clone)" that copies get.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;

    /// <summary>A name's hash that is the same in every process (prefab and item hashes).</summary>
    public static int StableHash(string name)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text) => text;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;

    public string m_triggeredMusic;

    private void Awake()
    {
        instance = this;
    }

    public void TriggerMusic(string name)
    {
        m_triggeredMusic = name;
    }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

    public AudioMixerGroup m_ambientMixer;
    public AudioMixerGroup m_guiMixer;

    private void Awake()
    {
        instance = this;
        m_ambientMixer = new AudioMixerGroup { name = "Ambient" };
        m_guiMixer = new AudioMixerGroup { name = "GUI" };
    }
}

public class Incinerator : MonoBehaviour
{
    public GameObject m_lightingAOEs;
}

public class Aoe : MonoBehaviour
{
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public bool m_hitTerrain = true;
    public int m_rayMask = -1;
    public ZNetView m_nview;
}
