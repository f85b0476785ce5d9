/*
 * Speaks chat text with Windows speech through a long-lived PowerShell child process that is fed
 * one line at a time over stdin. The worker writes "ready" once it has started and again after
 * each line it finishes speaking. Update, called once per frame, sends the next queued line only
 * after that signal, so at most one line is ever outstanding. The ready flag is set on the
 * output-reader thread. Stop clears the queue and kills the worker, and the next Update with
 * queued text starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;

namespace NoMicAccessebility;

internal sealed class SpeechPlayback(ManualLogSource logger)
{
    /// <summary>
    /// With eight messages waiting, a ninth drops the oldest.
    /// </summary>
    private const int QueueCapacity = 8;
    private const string Ready = "ready";
    /// <summary>
    /// Speak blocks, so "ready" is written only after the previous line has finished. Where that
    /// voice is not installed the default voice speaks. Any other script error ends the process,
    /// which Update notices through HasExited. The script contains no double quotes, so it fits
    /// inside the double-quoted -Command argument.
    /// </summary>
    private const string SpeechWorker = """

$ErrorActionPreference = 'Stop'
[Console]::InputEncoding = [Text.UTF8Encoding]::new($false)
Add-Type -AssemblyName System.Speech
$speaker = [System.Speech.Synthesis.SpeechSynthesizer]::new()
try {
    try { $speaker.SelectVoice('Microsoft David Desktop') } catch { }
    $speaker.Rate = 2
    $speaker.SetOutputToDefaultAudioDevice()
    [Console]::WriteLine('ready')
    while ($null -ne ($text = [Console]::ReadLine())) {
        $speaker.Speak($text)
        [Console]::WriteLine('ready')
    }
} finally {
    $speaker.Dispose()
}
""";

    // SAPI applies embedded markup to following messages, so strip it without changing Unicode
    // or inserting fake whitespace before punctuation.
    private static readonly Regex Formatting = new("<[^<>]*>|\\s+", RegexOptions.CultureInvariant);

    private Process? process;
    private StreamWriter? input;
    /// <summary>
    /// Volatile because the output callback sets it on another thread while Update reads it.
    /// </summary>
    private volatile bool ready;
    private readonly Queue<string> queue = new(QueueCapacity);

    public void Enqueue(string text)
    {
        // Tags are removed and whitespace runs collapse to one space, then the result is trimmed.
        // For example "<b>hi</b>\n  there" becomes "hi there".
        var stripped = Formatting.Replace(text, match =>
            match.Value[0] == '<' ? string.Empty : " ").Trim();
        // Text made only of markup or whitespace is never queued.
        if (stripped.Length == 0)
        {
            return;
        }
        if (queue.Count == QueueCapacity)
        {
            queue.Dequeue();
        }

        queue.Enqueue(stripped);
    }

    public void Update()
    {
        // Stop also empties the queue, so messages waiting when the worker died are discarded and
        // the method returns below.
        if (process is { HasExited: true })
        {
            logger.LogWarning($"Windows speech stopped with exit code {process.ExitCode}.");
            Stop();
        }
        if (queue.Count == 0)
        {
            return;
        }

        try
        {
            // The worker starts lazily, only once there is something to say.
            if (process == null)
            {
                Start();
            }
            if (!ready)
            {
                return;
            }
            // The flag is cleared before writing so no second line is sent until the worker
            // reports ready again.
            ready = false;
            input!.WriteLine(queue.Dequeue());
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Unable to read chat aloud. {exception.Message}");
            Stop();
        }
    }

    public void Stop()
    {
        queue.Clear();
        if (process == null)
        {
            return;
        }

        var old = process;
        // The field is cleared first so the output callback's reference check ignores a late
        // "ready" from the old process.
        process = null;
        ready = false;
        if (!old.HasExited)
        {
            // The process may exit between the HasExited check and Kill, which then throws.
            try { old.Kill(); }
            catch (InvalidOperationException) { }
        }
        input = null;
        old.Dispose();
    }

    private void Start()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(
                Environment.SystemDirectory,
                "WindowsPowerShell\\v1.0\\powershell.exe"),
            Arguments = $"-NoLogo -NoProfile -NonInteractive -Command \"{SpeechWorker}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        var process = new Process { StartInfo = startInfo };
        // Comparing the sender with the current process discards output from a worker that has
        // since been replaced.
        process.OutputDataReceived += (sender, args) => { if (ReferenceEquals(this.process, sender) && args.Data == Ready) ready = true; };
        process.ErrorDataReceived += (_, args) =>
        {
            if (!string.IsNullOrWhiteSpace(args.Data))
            {
                logger.LogWarning(args.Data);
            }
        };

        try { process.Start(); }
        catch { process.Dispose(); throw; }
        this.process = process;
        // BOM-less UTF-8 matches the script's input encoding, and AutoFlush delivers each line
        // immediately.
        input = new(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
    }
}
