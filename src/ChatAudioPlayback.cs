/*
 * Reads incoming chat aloud or plays a ping for it, depending on a config mode that is checked on
 * every call. Initialize has to run right after the component is added, because Start, Update and
 * Play all rely on the fields it sets. Start loads the ping sound asynchronously, so Ping mode
 * stays silent until that load succeeds. Update drives the speech queue each frame while TTS is
 * selected and otherwise stops it. Play sends each message either to the ping AudioSource or to
 * the speech queue.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace NoMicAccessebility;

internal sealed class ChatAudioPlayback : MonoBehaviour
{
    private const string PingFileName = "ping.mp3";

    private ConfigEntry<Plugin.ChatAudioMode> mode = null!;
    private ManualLogSource log = null!;
    private string pingPath = null!;
    private SpeechPlayback speech = null!;
    private UnityWebRequest pingRequest = null!;
    private AudioClip pingClip = null!;
    private AudioSource pingSource = null!;

    public void Initialize(ConfigEntry<Plugin.ChatAudioMode> mode, ManualLogSource log, string pluginDirectory)
    {
        this.mode = mode;
        this.log = log;
        pingPath = Path.Combine(pluginDirectory, PingFileName);
        speech = new(log);
    }

    private IEnumerator Start()
    {
        // UnityWebRequest needs a URI, so the local path is turned into a file URI first.
        pingRequest = UnityWebRequestMultimedia.GetAudioClip(new Uri(pingPath).AbsoluteUri, AudioType.MPEG);
        yield return pingRequest.SendWebRequest();
        // The request stays in the field while it is in flight so OnDestroy can dispose it
        // mid-load. It is cleared here so the using block is its only owner from now on.
        using var ping = pingRequest;
        pingRequest = null!;
        if (ping.result != UnityWebRequest.Result.Success)
        {
            log.LogWarning($"Unable to load {PingFileName}. {ping.error}");
            yield break;
        }
        pingClip = DownloadHandlerAudioClip.GetContent(ping);
        if (pingClip == null)
        {
            log.LogWarning($"No audio clip was decoded from {PingFileName}.");
            yield break;
        }
        // The source is created only after a clip decodes, so a null pingSource means there is no
        // usable ping.
        pingSource = gameObject.AddComponent<AudioSource>();
        pingSource.playOnAwake = false;
        pingSource.spatialBlend = 0;
        log.LogInfo($"Loaded {PingFileName} ({pingClip.length:F2} seconds).");
    }

    /// <summary>
    /// Leaving TTS mode clears queued text and kills the speech worker, so pending messages are
    /// never read once the mode changes.
    /// </summary>
    private void Update()
    {
        if (mode.Value == Plugin.ChatAudioMode.TTS)
        {
            speech.Update();
        }
        else
        {
            speech.Stop();
        }
    }

    private void OnDisable()
    {
        speech?.Stop();
        StopPing();
    }

    private void OnDestroy()
    {
        pingRequest?.Dispose();
        if (pingSource != null) Destroy(pingSource);
        if (pingClip != null) Destroy(pingClip);
    }

    public void Play(string text)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }
        // In Ping mode before the clip has loaded, or if it failed to load, the message is dropped
        // without any sound.
        if (mode.Value == Plugin.ChatAudioMode.Ping && pingSource != null)
        {
            pingSource.PlayOneShot(pingClip);
        }
        else if (mode.Value == Plugin.ChatAudioMode.TTS)
        {
            speech.Enqueue(text);
        }
    }

    public void StopPing()
    {
        if (pingSource != null) pingSource.Stop();
    }
}
