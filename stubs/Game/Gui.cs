// Stand-in for the game's texts, HUD, camera, day cycle and menus, written for this project from
// what src/ calls. GameCamera.LateUpdate puts the camera at the player's eye, looking along the
// look direction; the menus are closed unless the host opens the inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out var words)) m_languages[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    /// <summary>Replaces each $key with the chosen language's text; a key with no text stays as it is.</summary>
    public string Localize(string text)
    {
        if (text == null) return "";
        m_languages.TryGetValue(m_language, out var words);
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => words != null && words.TryGetValue(m.Groups[1].Value, out string t) ? t : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
    private void Awake() { instance = this; }
    public static bool IsPieceSelectionVisible() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    private float m_distance = 4f;
    public float m_fov = 65f;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (!p || !p.m_eye) return;
        transform.SetPositionAndRotation(p.m_eye.position, Quaternion.LookRotation(p.GetLookDir()));
        Camera cam = GetComponent<Camera>();
        if (cam) { cam.fieldOfView = m_fov; cam.nearClipPlane = 0.1f; }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    private void Awake() { instance = this; }
    /// <summary>The day counter, from 1, by the game's time.</summary>
    public int GetDay() => 1 + (int)(Time.time / m_dayLengthSec);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() { instance = this; }
    public bool HasFocus() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;
}

public static class Menu { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class Console { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
