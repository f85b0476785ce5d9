// Each job run through the example host: the plug-in loaded once per process by the chainloader
// stand-in, or in a child process for loading and a missing ping.mp3.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the example host's chat-audio jobs through their test scenarios. The static constructor
/// sends console output into one shared buffer, starts the host once in a temporary directory and
/// keeps its startup log. Run returns only the text a batch of commands printed, with 0.3 seconds
/// of frames after each command. Loading from a config file, and loading without ping.mp3, run
/// Example.dll in a child dotnet process fed piped input. In-process tests share host state and the
/// buffer, so parallelization is disabled and each test sets its own mode first.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Never cleared; tests read only the part written after an offset they record.
    /// </summary>
    private static readonly StringWriter Output = new();
    private static readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    private static readonly string Startup;

    static JobTests()
    {
        // Redirected before Program.Start so startup messages also land in Output; the
        // synchronized wrapper serializes writes from several threads.
        Console.SetOut(TextWriter.Synchronized(Output));
        Environment.SetEnvironmentVariable("NOMIC_SPEECH_FILE", Path.Combine(Dir, "spoken.txt"));
        Program.Start(Dir);
        // Snapshot of everything the host printed while starting, checked by HudLoadsThePing.
        Startup = Output.ToString();
    }

    /// <summary>
    /// Read again on each access, so an assert sees the file as last saved.
    /// </summary>
    private static string Config => File.ReadAllText(Path.Combine(Dir, "alneno.lethalcompany.nomicaccessebility.cfg"));

    private static string Run(params string[] commands)
    {
        // Offset into the buffer, e.g. 100 characters already written means only characters from
        // index 100 on are returned.
        var start = Output.ToString().Length;
        foreach (var command in commands)
        {
            Program.Execute(command);
            Program.RunFrames(0.3);
        }
        return Output.ToString()[start..];
    }

    /// <summary>
    /// Opens settings, stages the choice and confirms it, so the mode is saved before the test
    /// continues.
    /// </summary>
    private static void Mode(string mode) => Run("settings", "choose " + mode, "confirm");

    private static string Child(string directory, string bin, string input)
    {
        // The working directory and the folder holding Example.dll are separate, so a test can run
        // the normal build against a fresh directory.
        var child = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(bin, "Example.dll")) { WorkingDirectory = directory, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        child.StandardInput.Write(input);
        // Closing input lets the child reach end of input after its last command.
        child.StandardInput.Close();
        // Output is read to the end before waiting, so a full pipe cannot stall the child.
        var output = child.StandardOutput.ReadToEnd();
        child.WaitForExit();
        return output;
    }

    /// <summary>
    /// Each row gives legacy config text and the mode expected after load; an explicit Mode = Off
    /// wins over Enabled = true.
    /// </summary>
    [Theory]
    [InlineData(null, "Ping")]
    [InlineData("[Text to speech]\nEnabled = true", "TTS")]
    [InlineData("[Text to speech]\nEnabled = false", "Ping")]
    [InlineData("[Chat audio]\nMode = Off\n[Text to speech]\nEnabled = true", "Off")]
    public void LoadWritesTheModeAndDropsTheLegacyKey(string? legacy, string mode)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var config = Path.Combine(directory, "BepInEx", "config", "alneno.lethalcompany.nomicaccessebility.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        if (legacy != null) File.WriteAllText(config, legacy);
        Child(directory, AppContext.BaseDirectory, "quit\n");
        Assert.Contains($"Mode = {mode}", File.ReadAllText(config));
        Assert.DoesNotContain("Enabled", File.ReadAllText(config));
    }

    [Fact]
    public void HudLoadsThePing() => Assert.Contains("Loaded ping.mp3 (0.31 seconds).", Startup);

    [Fact]
    public void MissingPingWarnsAndStaysSilent()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        // Copies every build file except ping.mp3, so the child starts without the sound.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith("ping.mp3")))
            File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
        var output = Child(bin, bin, "chat 1 Alice hi\nquit\n");
        Assert.Contains("[Warning:NoMicAccessebility] Unable to load ping.mp3.", output);
        Assert.DoesNotContain("[Audio]", output);
    }

    [Fact]
    public void SettingsRowStagesConfirmsDiscardsAndResets()
    {
        Mode("Ping");
        // Choosing without confirming only stages the change.
        Assert.Contains("Notice: changes not applied", Run("choose Off"));
        var reopened = Run("settings");
        // The staged Off shows once on reopening while the saved file still says Ping.
        Assert.Single(Regex.Matches(reopened, "Chat audio: Off"));
        Assert.Contains("Mode = Ping", Config);
        Assert.Contains("Chat audio: Ping", Run("discard", "settings"));
        Run("choose TTS", "confirm");
        Assert.Contains("Mode = TTS", Config);
        Assert.Contains("Chat audio: TTS", Run("close", "settings"));
        Assert.Contains("Chat audio: Ping", Run("reset", "settings"));
        Assert.Contains("Mode = Ping", Config);
        // Sent without frames, so the ping is still playing when Off is confirmed and must be
        // stopped.
        Program.Execute("chat 1 Alice ping then off");
        Program.Execute("choose Off");
        Assert.Contains("[Audio] Stopped.", Run("confirm"));
    }

    [Fact]
    public void ChatPingsForOtherPlayersNewMessagesOnly()
    {
        Mode("Ping");
        Assert.Contains("[Audio] Playing ping", Run("chat 1 Alice once"));
        // A repeated message, the local player's id 0, a negative id and whitespace-only text each
        // produce no sound.
        Assert.DoesNotContain("[Audio]", Run("chat 1 Alice once", "chat 0 Me mine", "chat -2 Server note", "chat 1 Alice  "));
        var player = GameNetworkManager.Instance.localPlayerController;
        // With no local player the message is ignored; the player is restored afterwards.
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.DoesNotContain("[Audio]", Run("chat 1 Alice early"));
        GameNetworkManager.Instance.localPlayerController = player;
        Mode("Off");
        Assert.DoesNotContain("[Audio]", Run("chat 1 Alice quiet"));
    }

    [Fact]
    public void SpeechReadsCleanTextAndKeepsEightWaiting()
    {
        Mode("TTS");
        HUDManager.Instance.AddChatMessage("<b>hi</b>\n  there", "Alice", 1);
        HUDManager.Instance.AddChatMessage("<i></i>", "Alice", 1);
        // The second message is empty once tags are stripped, so only one Speech line appears.
        Assert.Single(Regex.Matches(Run("wait 0.5"), "Speech"));
        Assert.Contains("[Speech] hi there", Output.ToString());
        for (var i = 1; i <= 9; i++) HUDManager.Instance.AddChatMessage($"line {i}", "Alice", 1);
        var spoken = Run("wait 1").Split('\n');
        Assert.Contains("[Speech] line 9", spoken);
        Assert.DoesNotContain("[Speech] line 1", spoken);
        HUDManager.Instance.AddChatMessage("dropped", "Alice", 1);
        Program.Execute("choose Off");
        Program.Execute("confirm");
        Assert.DoesNotContain("[Speech]", Run("wait 0.5"));
        // Pointing the speech file at a directory makes writing fail, giving exit code 3.
        Environment.SetEnvironmentVariable("NOMIC_SPEECH_FILE", Dir);
        Mode("TTS");
        Assert.Contains("Windows speech stopped with exit code 3.", Run("chat 1 Alice unwritable", "wait 0.5"));
        Environment.SetEnvironmentVariable("NOMIC_SPEECH_FILE", Path.Combine(Dir, "spoken.txt"));
    }

    [Fact]
    public void QuickMenuGivesTheHostOneTestButton()
    {
        Mode("TTS");
        Assert.DoesNotContain("Send TTS test message", Run("host off", "quickmenu"));
        // Opening the quick menu twice shows one button each time, two in total.
        Assert.Equal(2, Regex.Matches(Run("host on", "quickmenu", "quickmenu"), "Send TTS test message").Count);
        var clicked = Run("click", "click");
        Assert.Contains("[NoMicAccessebility TTS test] 1", clicked);
        Assert.Contains("[NoMicAccessebility TTS test] 2", clicked);
        Assert.Contains("[Speech] This is a text to speech test from the server.", clicked);
    }
}
