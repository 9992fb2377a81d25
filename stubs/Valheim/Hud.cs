// Stand-in for Valheim's console/chat, minimap, HUD messages, enemy nameplates, camera shake and localisation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The console: a table of commands that typed text is run against.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every line this terminal printed.</summary>
    public readonly List<string> m_lines = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Builds the command table; the game's own commands are not needed here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
    }

    public void AddString(string text)
    {
        m_lines.Add(text);
    }

    /// <summary>Runs typed console text in the chat window and returns what the command printed.</summary>
    public static string RunCommand(string text)
    {
        Terminal context = Chat.instance;
        string[] args = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (context == null || args.Length == 0) return "";
        if (!commands.TryGetValue(args[0], out ConsoleCommand command)) return "Unknown command " + args[0];
        int start = context.m_lines.Count;
        try
        {
            command.RunAction(new ConsoleEventArgs(args, context));
        }
        catch (Exception e)
        {
            // As in the game, a failing command is logged and the console goes on.
            Debug.LogException(e);
            context.AddString(args[0] + " failed: " + e.Message);
        }
        return string.Join("\n", context.m_lines.GetRange(start, context.m_lines.Count - start));
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string[] args, Terminal context)
        {
            Args = args;
            Context = context;
        }
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>Registers itself in the command table, replacing a command of the same name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyLocal = false)
        {
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action(args);
        }
    }
}

/// <summary>The chat window, also a terminal; follows language changes.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    protected override void Awake()
    {
        instance = this;
        Localization.OnLanguageChange += OnLanguageChanged;
        base.Awake();
    }

    private void OnDestroy()
    {
        Localization.OnLanguageChange -= OnLanguageChanged;
        if (instance == this) instance = null;
    }

    /// <summary>Re-reads translated texts; nothing of the chat's own needs it here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLanguageChanged()
    {
    }
}

/// <summary>The map; only its language-change hook matters here.</summary>
public class Minimap : MonoBehaviour
{
    private void Awake()
    {
        Localization.OnLanguageChange += OnLanguageChange;
    }

    private void OnDestroy()
    {
        Localization.OnLanguageChange -= OnLanguageChange;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLanguageChange()
    {
    }
}

/// <summary>Screen messages; records every message shown so it can be read back.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Messages in the order shown.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(Localization.instance.Localize(text));
    }
}

/// <summary>Enemy nameplates: one HudData per shown character, hidden again when not hovered.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public GameObject m_gui;
        public TextMesh m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private readonly List<Character> m_tempRemove = new List<Character>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (TestShow(c, true)) ShowHud(c, false);
        }
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            HudData hud = kv.Value;
            if (kv.Key == null || kv.Key.IsDead() || !TestShow(kv.Key, true))
            {
                m_tempRemove.Add(kv.Key);
                continue;
            }
            hud.m_hoverTimer += Time.deltaTime;
            bool near = player != null && Vector3.Distance(player.transform.position, kv.Key.transform.position) < m_maxShowDistance;
            hud.m_gui.SetActive(near || hud.m_hoverTimer < m_hoverShowDuration);
            hud.m_name.text = kv.Key.GetHoverName();
        }
        foreach (Character c in m_tempRemove)
        {
            if (m_huds.TryGetValue(c, out HudData hud)) UnityEngine.Object.Destroy(hud.m_gui);
            m_huds.Remove(c);
        }
        m_tempRemove.Clear();
    }

    /// <summary>Whether a character gets a nameplate: other characters near the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible)
    {
        Player player = Player.m_localPlayer;
        return c != null && player != null && c != player && !c.IsDead() && isVisible
            && Vector3.Distance(player.transform.position, c.transform.position) < m_maxShowDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount)
    {
        if (m_huds.ContainsKey(c)) return;
        GameObject gui = new GameObject("EnemyHud_" + c.name);
        gui.transform.SetParent(transform);
        HudData hud = new HudData { m_gui = gui, m_name = gui.AddComponent<TextMesh>() };
        hud.m_name.text = c.GetHoverName();
        m_huds[c] = hud;
    }
}

/// <summary>The camera; carries the main camera and keeps the shake it was asked for (decays over time).</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_shakeIntensity;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float distance = Vector3.Distance(point, player.transform.position);
        if (distance > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength * (1f - distance / range));
    }
}

/// <summary>Effect part that shakes the camera when spawned (no effect here has one; the mod only reads its settings).</summary>
public class CamShaker : MonoBehaviour
{
    public float m_strength = 1f;
    public float m_range = 50f;
    public bool m_continous;
}

/// <summary>Translations: "$key" tokens replaced by words of the selected language.</summary>
public class Localization
{
    private static Localization s_instance;

    /// <summary>Raised after the language changed (the game's Minimap and Chat listen).</summary>
    public static event Action OnLanguageChange;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    private Localization()
    {
        SetupLanguage(PlayerPrefs.GetString("language", "English"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        return true;
    }

    /// <summary>The settings menu's language choice: saved, loaded, then announced.</summary>
    public void SetLanguage(string language)
    {
        PlayerPrefs.SetString("language", language);
        SetupLanguage(language);
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string word)
    {
        m_translations[key] = word;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        foreach (KeyValuePair<string, string> kv in m_translations)
        {
            text = text.Replace("$" + kv.Key, kv.Value);
        }
        return text;
    }
}
