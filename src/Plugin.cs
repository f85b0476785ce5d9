/*
 * Serves as the BepInEx entry point: it loads the chat audio setting and applies every Harmony
 * patch in the assembly. The patches add a dropdown row to the game's accessibility settings,
 * attach ChatAudioPlayback to the HUD, hook chat messages to play them, and add a host-only test
 * button to the quick menu. A dropdown choice is only staged in pendingChatAudioMode. It becomes
 * the saved config value when the game's own settings are confirmed, is dropped on discard, and is
 * overridden on reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NoMicAccessebility;

[BepInPlugin(PluginId, "NoMicAccessebility", "1.3.1")]
[BepInProcess("Lethal Company.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    internal enum ChatAudioMode
    {
        TTS,
        Ping,
        Off,
    }

    private const string PluginId = "alneno.lethalcompany.nomicaccessebility";
    /// <summary>
    /// Every client recognises a test message by this prefix together with server sender id -1 and
    /// an empty sender name.
    /// </summary>
    private const string TestMessagePrefix = "[NoMicAccessebility TTS test] ";
    /// <summary>
    /// The quick menu patch looks the button up by this name so that reopening the menu does not
    /// add a second one.
    /// </summary>
    private const string TestButtonName = "NoMicAccessebilityTestButton";

    private static ConfigEntry<ChatAudioMode> chatAudioMode = null!;
    private static ManualLogSource log = null!;
    private static string pluginDirectory = null!;
    private static int testMessageNumber;
    /// <summary>
    /// Null means no unconfirmed choice. Otherwise it holds the dropdown value waiting for the
    /// game's settings confirm.
    /// </summary>
    private static ChatAudioMode? pendingChatAudioMode;
    /// <summary>
    /// Unity's overloaded null check treats a destroyed dropdown as null, so after the settings UI
    /// is torn down the row is built again.
    /// </summary>
    private static TMP_Dropdown? chatAudioDropdown;

    /// <summary>
    /// The game's method is resolved by name through reflection once, at type initialisation, so
    /// the unapplied-changes notice can be shown when a choice is staged.
    /// </summary>
    private static readonly Action<IngamePlayerSettings, bool> ShowUnappliedSettings =
        AccessTools.MethodDelegate<Action<IngamePlayerSettings, bool>>(
            AccessTools.Method(
                typeof(IngamePlayerSettings),
                "SetChangesNotAppliedTextVisible"));

    /// <summary>
    /// Migrates the old boolean setting. Enabled=true gives TTS as the default and false or absent
    /// gives Ping, but the default only applies when no Mode key exists yet. Saving is suspended
    /// during the binds, and the legacy entry is removed so the single Save writes the file without
    /// it.
    /// </summary>
    private static void LoadChatAudioMode(ConfigFile config)
    {
        config.SaveOnConfigSet = false;
        var legacyEnabled = config.Bind(
            "Text to speech",
            "Enabled",
            false
        );
        var defaultMode = legacyEnabled.Value ? ChatAudioMode.TTS : ChatAudioMode.Ping;
        chatAudioMode = config.Bind(
            "Chat audio",
            "Mode",
            defaultMode,
            "Audio for incoming player chat.");
        config.Remove(legacyEnabled.Definition);
        config.SaveOnConfigSet = true;
        config.Save();
    }

    [HarmonyPatch(typeof(SettingsOption), nameof(SettingsOption.OnEnable))]
    private static class SettingsOpenedPatch
    {
        private static void Postfix(SettingsOption __instance)
        {
            // OnEnable runs every time the settings menu opens, so the row is added or refreshed
            // only alongside the accessibility presets option.
            if (__instance.optionType == SettingsOptionType.AccessibilityPresets)
            {
                AddChatAudioRow(__instance);
            }
        }
    }

    private static void AddChatAudioRow(SettingsOption accessibilityOption)
    {
        if (chatAudioDropdown != null)
        {
            RefreshChatAudioDropdown();
            return;
        }
        var accessibilityRow = (RectTransform)accessibilityOption.transform;
        var accessibilityList = accessibilityRow.parent;
        var motionBlur = accessibilityList.Find("MotionBlur")?.GetComponent<TMP_Dropdown>();
        var dropdownControl = accessibilityRow.Find("Background") as RectTransform;
        var label = accessibilityOption.GetComponentInChildren<TextMeshProUGUI>(includeInactive: true);
        // If the game's layout lacks any expected child, no row is added at all.
        if (motionBlur == null || dropdownControl == null || label == null)
        {
            return;
        }

        var row = new GameObject(
            "NoMicAccessebilityChatAudio",
            typeof(RectTransform));
        // The row is built while inactive and shown only after its listener is attached.
        row.SetActive(false);
        var rowTransform = (RectTransform)row.transform;
        rowTransform.SetParent(accessibilityList, false);
        rowTransform.anchorMin = accessibilityRow.anchorMin;
        rowTransform.anchorMax = accessibilityRow.anchorMax;
        rowTransform.pivot = accessibilityRow.pivot;
        rowTransform.sizeDelta = accessibilityRow.sizeDelta;
        rowTransform.localScale = accessibilityRow.localScale;
        rowTransform.anchoredPosition = accessibilityRow.anchoredPosition + new Vector2(0, -28);

        var title = Instantiate(label, rowTransform, false);
        title.text = "Chat audio";
        title.raycastTarget = false;

        // The dropdown is cloned from the motion blur setting to reuse the game's styling.
        var dropdown = Instantiate(motionBlur, rowTransform, false);
        dropdown.name = "ChatAudioDropdown";

        // The cloned SettingsOption would act as a motion blur setting. It is disabled first
        // because Destroy takes effect only at the end of the frame.
        var settingsOption = dropdown.GetComponent<SettingsOption>();
        settingsOption.enabled = false;
        Destroy(settingsOption);
        dropdown.transform.Find("Label2")?.gameObject.SetActive(false);
        // A fresh event discards any listeners copied from the motion blur dropdown.
        dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
        dropdown.ClearOptions();
        // Options follow enum order (0 TTS, 1 Ping, 2 Off), so the option index and the enum value
        // can be cast to each other in StageChatAudioMode and RefreshChatAudioDropdown.
        dropdown.AddOptions(new List<string>(Enum.GetNames(typeof(ChatAudioMode))));

        var dropdownTransform = (RectTransform)dropdown.transform;
        // The dropdown is half as wide and its centre is placed half a width left of the
        // accessibility control's right edge. For example, width 300 becomes 150, and a right edge
        // at 200 gives x 125, so with a centred pivot both right edges line up.
        var dropdownWidth = dropdownTransform.sizeDelta.x * 0.5f;
        var dropdownRight = RectTransformUtility.CalculateRelativeRectTransformBounds(
            accessibilityRow, dropdownControl).max.x;
        dropdownTransform.sizeDelta = new(dropdownWidth, dropdownTransform.sizeDelta.y - 6);
        dropdownTransform.anchoredPosition = new(dropdownRight - dropdownWidth * 0.5f, 0);
        var navigation = dropdown.navigation;
        navigation.mode = Navigation.Mode.Automatic;
        dropdown.navigation = navigation;
        var accessibilityButton = accessibilityOption.GetComponent<Button>();
        // When the accessibility button uses explicit navigation, its down link is pointed at the
        // new dropdown so a keyboard or controller can reach it.
        if (accessibilityButton != null && accessibilityButton.navigation.mode == Navigation.Mode.Explicit)
        {
            var accessibilityNavigation = accessibilityButton.navigation;
            accessibilityNavigation.selectOnDown = dropdown;
            accessibilityButton.navigation = accessibilityNavigation;
        }

        chatAudioDropdown = dropdown;
        RefreshChatAudioDropdown();
        // The listener is added after the initial sync, and that sync uses SetValueWithoutNotify
        // anyway, so building the row never stages a change.
        dropdown.onValueChanged.AddListener(StageChatAudioMode);
        row.SetActive(true);
    }

    /// <summary>
    /// Nothing is written to config here; the game's own confirm or discard decides what happens to
    /// the choice.
    /// </summary>
    private static void StageChatAudioMode(int option)
    {
        pendingChatAudioMode = (ChatAudioMode)option;
        ShowUnappliedSettings(IngamePlayerSettings.Instance, true);
    }

    private static void RefreshChatAudioDropdown()
    {
        if (chatAudioDropdown != null)
        {
            // A staged choice takes precedence so that reopening the menu shows the unconfirmed
            // selection.
            chatAudioDropdown.SetValueWithoutNotify((int)(pendingChatAudioMode ?? chatAudioMode.Value));
        }
    }

    [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.SaveChangedSettings))]
    private static class ConfirmSettingsPatch
    {
        private static void Postfix()
        {
            if (pendingChatAudioMode is { } mode)
            {
                ApplyChatAudioMode(mode);
            }
        }
    }

    [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.DiscardChangedSettings))]
    private static class DiscardSettingsPatch
    {
        private static void Postfix()
        {
            pendingChatAudioMode = null;
            RefreshChatAudioDropdown();
        }
    }

    [HarmonyPatch(typeof(IngamePlayerSettings), nameof(IngamePlayerSettings.ResetSettingsToDefault))]
    private static class ResetSettingsPatch
    {
        /// <summary>
        /// Reset always lands on Ping, even when the migrated default was TTS.
        /// </summary>
        private static void Postfix() => ApplyChatAudioMode(ChatAudioMode.Ping);
    }

    /// <summary>
    /// The config is saved at once because SaveOnConfigSet is true again. Only a playing ping is
    /// stopped here, since ChatAudioPlayback.Update stops speech itself on its next frame.
    /// </summary>
    private static void ApplyChatAudioMode(ChatAudioMode mode)
    {
        chatAudioMode.Value = mode;
        pendingChatAudioMode = null;
        var hud = HUDManager.Instance;
        if (mode != ChatAudioMode.Ping &&
            hud != null &&
            hud.TryGetComponent<ChatAudioPlayback>(out var playback))
        {
            playback.StopPing();
        }
        RefreshChatAudioDropdown();
    }

    public Plugin()
    {
        // The config, logger and directory that the patches read are set before PatchAll hooks
        // anything.
        LoadChatAudioMode(Config);
        log = Logger;
        pluginDirectory = Path.GetDirectoryName(Info.Location)!;
        new Harmony(PluginId).PatchAll(typeof(Plugin).Assembly);
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.Awake))]
    private static class HudAwakePatch
    {
        private static void Postfix(HUDManager __instance)
        {
            // Only the HUDManager that became the singleton gets a playback component, and Play
            // later looks it up on that object.
            if (HUDManager.Instance == __instance)
            {
                __instance.gameObject.AddComponent<ChatAudioPlayback>()
                    .Initialize(chatAudioMode, log, pluginDirectory);
            }
        }
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.AddChatMessage), [typeof(string), typeof(string), typeof(int), typeof(bool)])]
    private static class ChatMessagePatch
    {
        /// <summary>
        /// The last history entry is captured by reference before the game runs.
        /// </summary>
        private static void Prefix(HUDManager __instance, out string? __state)
        {
            __state = LastChatEntry(__instance);
        }

        private static void Postfix(HUDManager __instance, string chatMessage, string nameOfUserWhoTyped, int playerWhoSent, string? __state)
        {
            // If the same string object is still last after the call, the game added no entry, so
            // nothing is played. Blank messages are skipped as well.
            if (ReferenceEquals(__state, LastChatEntry(__instance)) ||
                string.IsNullOrWhiteSpace(chatMessage) ||
                !__instance.TryGetComponent<ChatAudioPlayback>(out var playback))
            {
                return;
            }

            // For the test message a fixed phrase is played instead of its text. In Ping mode it
            // just pings and in Off mode it is silent.
            if (playerWhoSent == -1 &&
                string.IsNullOrEmpty(nameOfUserWhoTyped) &&
                chatMessage.StartsWith(TestMessagePrefix, StringComparison.Ordinal))
            {
                log.LogInfo("Server chat audio test message received.");
                playback.Play("This is a text to speech test from the server.");
                return;
            }

            var gameNetworkManager = GameNetworkManager.Instance;
            var localPlayer = gameNetworkManager != null ? gameNetworkManager.localPlayerController : null;
            // Messages with a negative sender id, messages sent before the local player is known,
            // and the player's own messages are not voiced.
            if (playerWhoSent < 0 || localPlayer == null || playerWhoSent == (long)localPlayer.playerClientId)
            {
                return;
            }

            playback.Play(chatMessage);
        }

        private static string? LastChatEntry(HUDManager hud)
        {
            var history = hud.ChatMessageHistory;
            return history is { Count: > 0 } ? history[^1] : null;
        }
    }

    /// <summary>
    /// The counter makes each test message's text distinct; the first one sent is numbered 1.
    /// </summary>
    private static void SendTestMessage()
    {
        var hud = HUDManager.Instance;
        // This is checked again at click time because hosting status can change while the menu is
        // open.
        if (hud != null && hud.IsSpawned && hud.IsHost)
        {
            hud.AddTextToChatOnServer($"{TestMessagePrefix}{++testMessageNumber}", -1);
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
    private static class QuickMenuPatch
    {
        private static void Postfix(QuickMenuManager __instance)
        {
            var hud = HUDManager.Instance;
            var panel = __instance.mainButtonsPanel;
            // Non-hosts get no button, and an existing button under the panel stops a duplicate.
            if (hud == null || !hud.IsSpawned || !hud.IsHost ||
                panel == null ||
                panel.transform.Find(TestButtonName) != null)
            {
                return;
            }

            GameObject buttonObject = new(
                TestButtonName,
                typeof(RectTransform),
                typeof(Image),
                typeof(Button));
            var buttonTransform = (RectTransform)buttonObject.transform;
            buttonTransform.SetParent(panel.transform, false);
            // The button is anchored to the panel's top-left corner, inset 16 units, and sized 192
            // by 32.
            buttonTransform.anchorMin = buttonTransform.anchorMax = new(0, 1);
            buttonTransform.pivot = new(0, 1);
            buttonTransform.anchoredPosition = new(16, -16);
            buttonTransform.sizeDelta = new(192, 32);

            var image = buttonObject.GetComponent<Image>();
            image.color = new(0.3f, 0.17f, 0.09f, 0.98f);
            var quickMenuButton = buttonObject.GetComponent<Button>();
            quickMenuButton.targetGraphic = image;
            quickMenuButton.onClick.AddListener(SendTestMessage);

            var labelObject = new GameObject(
                "Label",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            var label = labelObject.GetComponent<TextMeshProUGUI>();
            label.rectTransform.SetParent(buttonTransform, false);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // Zero offsets with full anchors stretch the label over the whole button.
            label.rectTransform.offsetMax = label.rectTransform.offsetMin = Vector2.zero;
            // The game's font is borrowed when available, otherwise TextMeshPro's default is used.
            if (__instance.interactTipText != null)
            {
                label.font = __instance.interactTipText.font;
            }
            label.fontSize = 16;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new(1, 0.86f, 0.64f);
            label.raycastTarget = false;
            label.text = "Send TTS test message";
        }
    }
}
