// Stand-in for Unity's audio and web request: file URIs are read, MP3 is decoded with NLayer so a
// clip's length is real, and AudioSource is the sound device, printing what it plays and stops.
using System;
using System.Diagnostics;
using System.IO;
using NLayer;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13 }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private double playingUntil;

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        /// <summary>
        /// No sound plays, unlike Unity: the clip is printed and its end time kept, so Stop prints
        /// only while that time still lies ahead.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
            Console.WriteLine($"[Audio] Playing {clip.name} ({clip.length:F2} seconds).");
            playingUntil = Math.Max(playingUntil, Clock.Elapsed.TotalSeconds + clip.length);
        }

        public void Stop()
        {
            if (playingUntil > Clock.Elapsed.TotalSeconds)
            {
                Console.WriteLine("[Audio] Stopped.");
            }
            playingUntil = 0;
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest(string uri, DownloadHandler downloadHandler) : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; } = uri;
        public DownloadHandler downloadHandler { get; } = downloadHandler;
        public Result result { get; private set; } = Result.InProgress;
        public string? error { get; private set; }

        /// <summary>
        /// The file behind a file URI is read at once and the operation returned is already done,
        /// whereas Unity's request runs in the background and finishes on a later frame.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                downloadHandler.data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (IOException e)
            {
                result = Result.ConnectionError;
                error = $"Cannot read {url}: {e.Message}";
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() => downloadHandler.data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, new DownloadHandlerAudioClip(uri, audioType));
    }

    public class DownloadHandler
    {
        public byte[]? data { get; internal set; }
    }

    public sealed class DownloadHandlerAudioClip(string uri, AudioType audioType) : DownloadHandler
    {
        // Every frame is decoded; no sample gives no clip.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            if (handler.data == null || handler.audioType != AudioType.MPEG) return null!;
            using var mpeg = new MpegFile(new MemoryStream(handler.data));
            var buffer = new float[4096];
            long samples = 0;
            for (int read; (read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples += read;
            return samples == 0 ? null! : new AudioClip
            {
                name = Path.GetFileNameWithoutExtension(new Uri(handler.uri).LocalPath),
                length = (float)samples / mpeg.Channels / mpeg.SampleRate,
            };
        }

        private readonly string uri = uri;
        private readonly AudioType audioType = audioType;
    }
}
