// Stand-in for the game's own types and the Netcode host state they carry, with GameScene building
// the objects the plug-in looks up. Methods that Harmony patches are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum SettingsOptionType { AccessibilityPresets, MotionBlur }

public class SettingsOption : MonoBehaviour
{
    public SettingsOptionType optionType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance = null!;

    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveChangedSettings() => Console.WriteLine("[Game] Settings confirmed.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscardChangedSettings() => Console.WriteLine("[Game] Settings discarded.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSettingsToDefault() => Console.WriteLine("[Game] Settings reset to default.");

    private void SetChangesNotAppliedTextVisible(bool visible)
    {
        if (visible) Console.WriteLine("[Game] Notice: changes not applied.");
    }
}

public class PlayerControllerB : MonoBehaviour
{
    public ulong playerClientId;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance = null!;
    public PlayerControllerB? localPlayerController;

    public void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance = null!;
    public List<string> ChatMessageHistory = [];
    private string? lastChatMessage;

    public bool IsSpawned { get; set; } = true;
    public bool IsHost { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (Instance == null) Instance = this;
    }

    /// <summary>With dontRepeat a repeat of the last message is not added; four lines are kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && lastChatMessage == chatMessage) return;
        lastChatMessage = chatMessage;
        ChatMessageHistory.Add($"{nameOfUserWhoTyped}: {chatMessage}");
        if (ChatMessageHistory.Count > 4) ChatMessageHistory.RemoveAt(0);
        Console.WriteLine($"[Chat] {ChatMessageHistory[^1]}");
    }

    // The server's message comes back to this client as a chat message.
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => AddChatMessage(chatMessage, "", playerId);
}

public class QuickMenuManager : MonoBehaviour
{
    public GameObject mainButtonsPanel = null!;
    public TextMeshProUGUI? interactTipText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() => mainButtonsPanel.SetActive(true);
}

public static class GameScene
{
    public static void CreateNetworkManager(ulong localClientId)
    {
        var manager = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
        manager.gameObject.AddComponent<IngamePlayerSettings>();
        manager.localPlayerController = new GameObject("Player").AddComponent<PlayerControllerB>();
        manager.localPlayerController.playerClientId = localClientId;
    }

    public static HUDManager CreateHud() => new GameObject("Systems").AddComponent<HUDManager>();

    /// <summary>An inactive menu whose list holds the accessibility presets row and the motion blur dropdown.</summary>
    public static GameObject CreateSettingsMenu()
    {
        var menu = Rect("SettingsPanel", null, new(600, 400), new(0.5f, 0.5f), new(0, 0));
        menu.SetActive(false);
        var list = Rect("SettingsList", menu.transform, new(0, 0), new(0.5f, 0.5f), new(0, 0));
        ((RectTransform)list.transform).anchorMax = Vector2.one;
        var accessibility = Rect("AccessibilityPresets", list.transform, new(-20, 30), new(0.5f, 1), new(0, -40), typeof(SettingsOption), typeof(Button));
        ((RectTransform)accessibility.transform).anchorMin = new(0, 1);
        accessibility.GetComponent<Button>().navigation = new() { mode = Navigation.Mode.Explicit };
        Rect("Label", accessibility.transform, new(200, 30), new(0, 0.5f), new(0, 0), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "Accessibility presets";
        Rect("Background", accessibility.transform, new(300, 26), new(1, 0.5f), new(-10, 0), typeof(Image));
        var motionBlur = Rect("MotionBlur", list.transform, new(300, 30), new(1, 1), new(-10, -100), typeof(SettingsOption), typeof(TMP_Dropdown));
        motionBlur.GetComponent<SettingsOption>().optionType = SettingsOptionType.MotionBlur;
        motionBlur.GetComponent<TMP_Dropdown>().AddOptions(["On", "Off"]);
        Rect("Label2", motionBlur.transform, new(200, 30), new(0, 0.5f), new(0, 0), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "Motion blur";
        return menu;
    }

    public static QuickMenuManager CreateQuickMenu()
    {
        var quickMenu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        quickMenu.mainButtonsPanel = Rect("MainButtons", null, new(240, 300), new(0.5f, 0.5f), new(0, 0));
        quickMenu.mainButtonsPanel.SetActive(false);
        Rect("Resume", quickMenu.mainButtonsPanel.transform, new(192, 32), new(0, 1), new(16, -56), typeof(Button));
        quickMenu.interactTipText = new GameObject("InteractTip", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        quickMenu.interactTipText.font = new TMP_FontAsset();
        return quickMenu;
    }

    // The anchors sit at the pivot; components are added after parenting, so under an inactive
    // menu they wake only when it opens.
    private static GameObject Rect(string name, Transform? parent, Vector2 size, Vector2 pivot, Vector2 position, params Type[] components)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)gameObject.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        rect.SetParent(parent, false);
        foreach (var component in components) gameObject.AddComponent(component);
        return gameObject;
    }
}
