// The start: a console host doing what BepInEx and the game do around the plug-in. It loads the
// plug-in through the chainloader stand-in, creates the game's objects, runs about 60 frames a
// second and reads one command a line. The plug-in's log, pings, the game's notices and each line
// spoken are printed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

public static class Program
{
    public const string Usage = "Commands: chat <sender id> <name> <message…> | settings | choose <TTS|Ping|Off> | confirm | discard | reset | close | quickmenu | click | host on|off | wait <seconds> | quit";
    private const string SpeechFileVariable = "NOMIC_SPEECH_FILE";
    private static HUDManager hud = null!;
    private static QuickMenuManager quickMenu = null!;
    private static GameObject? settingsMenu;
    private static long speechRead;

    public static void Main()
    {
        var ownSpeechFile = Environment.GetEnvironmentVariable(SpeechFileVariable) == null;
        if (ownSpeechFile) Environment.SetEnvironmentVariable(SpeechFileVariable, Path.Combine(Path.GetTempPath(), $"nomic-speech-{Environment.ProcessId}.txt"));
        Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        Console.WriteLine(Usage);
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } line) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            if (!lines.TryTake(out var line, 16)) Frame();
            else if (!Execute(line)) break;
            // The game runs on between a player's actions, also when commands come from a file.
            else RunFrames(0.25);
        }
        RunFrames(1); // time for pending speech
        if (ownSpeechFile) File.Delete(Environment.GetEnvironmentVariable(SpeechFileVariable)!);
    }

    /// <summary>Places the speech worker stand-in, loads the plug-in and creates the game's objects.</summary>
    public static void Start(string configDirectory)
    {
        var worker = Path.Combine(AppContext.BaseDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "powershell.sh"), worker, true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Paths.ConfigPath = configDirectory;
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "NoMicAccessebility.dll"));
        GameScene.CreateNetworkManager(0);
        hud = GameScene.CreateHud();
        quickMenu = GameScene.CreateQuickMenu();
        RunFrames(0.1); // the game's first frames, in which the ping loads
    }

    /// <summary>Runs one command line; false means quit.</summary>
    public static bool Execute(string line)
    {
        var words = line.TrimStart().Split(' ', 4);
        var argument = words.Length > 1 ? words[1].Trim() : "";
        var panel = quickMenu.mainButtonsPanel.transform;
        switch (words[0].Trim())
        {
            case "chat" when words.Length == 4 && int.TryParse(argument, out var sender):
                hud.AddChatMessage(words[3], words[2], sender, true);
                break;
            case "settings":
                if (settingsMenu == null) settingsMenu = GameScene.CreateSettingsMenu();
                settingsMenu.SetActive(false);
                settingsMenu.SetActive(true);
                var list = settingsMenu.transform.GetChild(0);
                Console.WriteLine("[Settings] " + string.Join(", ", Enumerable.Range(0, list.childCount).Select(i => Describe(list.GetChild(i)))));
                break;
            case "choose" when ChatAudioDropdown() is { } dropdown && dropdown.options.FindIndex(o => o.text.Equals(argument, StringComparison.OrdinalIgnoreCase)) is var index and >= 0:
                dropdown.value = index;
                break;
            case "confirm":
                IngamePlayerSettings.Instance.SaveChangedSettings();
                break;
            case "discard":
                IngamePlayerSettings.Instance.DiscardChangedSettings();
                break;
            case "reset":
                IngamePlayerSettings.Instance.ResetSettingsToDefault();
                break;
            case "close" when settingsMenu != null:
                UnityEngine.Object.Destroy(settingsMenu);
                break;
            case "quickmenu":
                quickMenu.OpenQuickMenu();
                Console.WriteLine("[Quick menu] " + string.Join(", ", Enumerable.Range(0, panel.childCount).Select(i => Describe(panel.GetChild(i)))));
                break;
            case "click" when panel.Find("NoMicAccessebilityTestButton") is { } button:
                button.GetComponent<Button>().onClick.Invoke();
                break;
            case "host" when argument is "on" or "off":
                hud.IsHost = argument == "on";
                break;
            case "wait" when double.TryParse(argument, out var seconds):
                RunFrames(seconds);
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine(Usage);
                break;
        }
        return true;
    }

    public static void RunFrames(double seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(16)) Frame();
    }

    /// <summary>One game frame, then each line the speech worker has spoken since the last.</summary>
    public static void Frame()
    {
        EngineLoop.Tick();
        var path = Environment.GetEnvironmentVariable(SpeechFileVariable);
        // Only a file that has grown since the last frame is opened.
        if (path == null || new FileInfo(path) is not { Exists: true } info || info.Length <= speechRead) return;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = speechRead };
        var text = new StreamReader(file).ReadToEnd();
        text = text.Substring(0, text.LastIndexOf('\n') + 1);
        speechRead += System.Text.Encoding.UTF8.GetByteCount(text);
        foreach (var spoken in text.Split('\n', StringSplitOptions.RemoveEmptyEntries)) Console.WriteLine($"[Speech] {spoken}");
    }

    private static TMP_Dropdown? ChatAudioDropdown() => settingsMenu != null && settingsMenu.activeInHierarchy
        ? settingsMenu.transform.GetChild(0).Find("NoMicAccessebilityChatAudio")?.GetComponentInChildren<TMP_Dropdown>(true) : null;

    // A row's or button's first text, and the option its dropdown shows.
    private static string Describe(Transform row) =>
        row.GetComponentInChildren<TextMeshProUGUI>(true)?.text + (row.GetComponentInChildren<TMP_Dropdown>(true) is { } d ? $": {d.options[d.value].text}" : "") is { Length: > 0 } text ? text : row.name;
}
