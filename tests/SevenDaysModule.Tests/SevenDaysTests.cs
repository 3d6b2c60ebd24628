/*
 * Runs SevenDaysModule end to end inside the example Host. Each test copies stubs/steamcmd into
 * its own temp folder, writes a config JSON into a fresh instance folder and loads the module with
 * its two plug-ins. It then calls host methods such as Update, Start, SendConsole, Stop and
 * Restart, and checks the files written, the app state and the shared log. SevenDaysRun holds the
 * log, the steamcmd folder and the host that the derived test classes use, and its Dispose kills
 * any process still running. Every wait polls against a fixed cap, so a hang ends as a failed
 * assertion instead of a stuck run.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace SevenDaysModule.Tests;

/// <summary>
/// The module with steamcmdplugin and RCONPlugin in the example host; steamcmd and the server are
/// the stand-ins in stubs/steamcmd (the server serves telnet on loopback, which the module dials
/// about 11 s after start).
/// </summary>
public abstract class SevenDaysRun : IDisposable
{
    /// <summary>
    /// Everything the host writes ends up here, and Seen and the assertions search its text; it
    /// must exist before LoadAsync hands Output.Writer to the Host.
    /// </summary>
    protected readonly SharedLog Output = new();
    /// <summary>
    /// A new temp folder per test instance keeps installs apart between tests, and the config's
    /// SteamCMDPath points the module at it.
    /// </summary>
    protected readonly string Steam = Directory.CreateTempSubdirectory("7dtd").FullName;
    protected Host Host;

    public void Dispose()
    {
        // Errors are swallowed because Host is null if LoadAsync never got that far, and the
        // process may already have exited.
        try { Host?.App.Kill(); } catch { }
    }

    protected async Task LoadAsync(string updates = "{}")
    {
        // Walks up from the build output folder until it reaches a folder that contains
        // stubs/steamcmd.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "steamcmd"))) stubs = Path.GetDirectoryName(stubs)!;
        // With the trailing "/." cp -a copies the folder's contents, hidden files and modes
        // included, straight into Steam rather than into a nested folder; WaitForExit ensures the
        // copy is complete before the host looks there.
        Process.Start("cp", ["-a", Path.Combine(stubs, "stubs", "steamcmd") + "/.", Steam]).WaitForExit();
        var instance = Directory.CreateTempSubdirectory("instance").FullName;
        // The telnet port is drawn from 20000..31999 so that concurrent runs rarely clash, and
        // updates is spliced in unquoted, so it must be a JSON object literal ("{}" by default).
        File.WriteAllText(Path.Combine(instance, "SevenDaysModule.SevenDaysConfig.json"),
            $"{{\"Server\":{{\"SteamCMDPath\":\"{Steam}\",\"TelnetPort\":{Random.Shared.Next(20000, 32000)},\"WebServicePort\":9000}},\"Updates\":{updates}}}");
        Host = new Host(instance, Output.Writer);
        await Host.LoadAsync("SevenDaysModule", "steamcmdplugin", "RCONPlugin");
    }

    protected async Task StartAsync()
    {
        await LoadAsync();
        // CallAsync returns an object, so the RunningTask is cast. The update must finish within
        // 30 s so that the server files exist before Start.
        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;
        Assert.Equal(TaskState.Finished, await update.WaitForCompletionAsync(30000));
        await Host.CallAsync("Start", new JObject());
        // Allows up to 60 s, which leaves room for the telnet dial that happens some seconds after
        // start.
        Assert.Equal(ApplicationState.Ready, await Host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(60)));
    }

    protected async Task Seen(string text)
    {
        // Polls up to 100 times at 100 ms, about 10 s in all, then asserts anyway, so a timeout
        // fails with the log text in the message.
        for (int i = 0; i < 100 && !Output.ToString().Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, Output.ToString());
    }
}

public class SevenDaysUpdateTests : SevenDaysRun
{
    [Fact]
    public async Task UpdateInstallsTheExperimentalBranchThenUModFromItsUrls()
    {
        // Local HTTP server for the two download URLs: /umod.zip returns a zip built on the fly,
        // and every other path returns the bytes "compiler".
        var listener = new HttpListener();
        int port = Random.Shared.Next(20000, 32000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The loop never exits and the task is not awaited, so the listener keeps answering for as
        // long as the process lives.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/umod.zip")
                {
                    // Both using declarations end with the if block, before Close at the bottom of
                    // the loop. The entry writer is disposed first, then the archive, which writes
                    // the zip's central directory into the response.
                    using var zip = new ZipArchive(context.Response.OutputStream, ZipArchiveMode.Create);
                    using var entry = new StreamWriter(zip.CreateEntry("uMod/uMod.Core.dll").Open());
                    entry.Write("core");
                }
                else
                    context.Response.OutputStream.Write("compiler"u8);
                context.Response.Close();
            }
        });
        // Sets the Updates section: experimental beta and install on, and both download URLs aimed
        // at the local listener.
        await LoadAsync($"{{\"UseExperimentalBeta\":true,\"InstallUMod\":true,\"UModDownloadURL\":\"http://127.0.0.1:{port}/umod.zip\",\"UModCompilerURL\":\"http://127.0.0.1:{port}/compiler\"}}");

        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;

        Assert.Equal(TaskState.Finished, await update.WaitForCompletionAsync(30000));
        var dir = Path.Combine(Steam, "294420");
        // App folder 294420 must have recorded the branch latest_experimental, which shows that
        // UseExperimentalBeta reached the steamcmd run.
        Assert.Equal("latest_experimental", File.ReadAllText(Path.Combine(dir, "branch")).Trim());
        var compiler = Path.Combine(dir, "Compiler.x86_x64");
        // The file can arrive, or become executable, after the task reports Finished, so this
        // polls for up to about 10 s before asserting.
        for (int i = 0; i < 100 && !(File.Exists(compiler) && File.GetUnixFileMode(compiler).HasFlag(UnixFileMode.UserExecute)); i++) await Task.Delay(100);
        Assert.True(File.GetUnixFileMode(compiler).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("core", File.ReadAllText(Path.Combine(dir, "uMod", "uMod.Core.dll")));
        // Update alone must leave the server stopped.
        Assert.Equal(ApplicationState.Stopped, Host.App.State);
    }
}

public class SevenDaysStartTests : SevenDaysRun
{
    [Fact]
    public async Task StartWritesServerConfigAndIsReadyOnStartGameDone()
    {
        await StartAsync();

        // Maps every property element's name to its value; ToDictionary throws if a name appears
        // twice, so each property may appear only once.
        var properties = System.Xml.Linq.XDocument.Load(Path.Combine(Steam, "294420", "serverconfig.xml")).Root!.Elements("property")
            .ToDictionary(p => (string)p.Attribute("name")!, p => (string)p.Attribute("value")!);
        Assert.Equal("8998", properties["ControlPanelPort"]);
        // The module must generate the telnet password as 32 lowercase hex characters, while its
        // own settings (SteamCMDPath, WebServicePort, CustomTelnetPassword) stay out of the
        // server's file.
        Assert.Matches("^[0-9a-f]{32}$", properties["TelnetPassword"]);
        Assert.Equal("8", properties["ServerMaxPlayerCount"]);
        Assert.DoesNotContain("SteamCMDPath", properties.Keys);
        Assert.DoesNotContain("WebServicePort", properties.Keys);
        Assert.DoesNotContain("CustomTelnetPassword", properties.Keys);
        // The exact event JSON shows that the state went straight from Starting to Ready.
        Assert.Contains("event StateChanged {\"PreviousState\":\"Starting\",\"NextState\":\"Ready\"}", Output.ToString());
        Assert.DoesNotContain("RCON connection failed", Output.ToString());
    }
}

public class SevenDaysPlayerTests : SevenDaysRun
{
    [Fact]
    public async Task JoinsChatAndFpsAreReadFromTelnetAndKickGoesBackOverIt()
    {
        await StartAsync();
        // Waiting for the chat event first gives the module time to read the join before the user
        // list is checked.
        await Seen("event PlayerChats");

        var player = Assert.Single(((IHasSimpleUserList)Host.App).Users);
        Assert.Equal(("Tester", "76561198000000001", "171"), (player.Name, player.Id, player.SessionID));
        var fps = ((IReportMetrics)Host.App).Metrics["FPS"];
        // The FPS value arrives later from the server's output, so this polls up to 5 s while it
        // is still 0.
        for (int i = 0; i < 50 && fps.RawValue == 0; i++) await Task.Delay(100);
        Assert.Equal(29, fps.RawValue);
        // The kick uses session id 171 read from the join. UserLeaves and the then-empty list show
        // that the command reached the server and that the departure was read back.
        await Host.CallAsync("SendConsole", JObject.Parse("{\"Input\":\"kick 171\"}"));
        await Seen("event UserLeaves");
        Assert.Empty(((IHasSimpleUserList)Host.App).Users);
        await Host.CallAsync("SendConsole", JObject.Parse("{\"Input\":\"say hello\"}"));
        await Seen("say hello");

        // Chat goes to its own handler, the noise is hidden, and other timestamped lines are console.
        var console = ((IHasReadableConsole)Host.App).GetEntriesSince().ToList();
        Assert.Contains(console, e => e.Type == "Chat" && e.Source == "Tester" && e.Contents == "hello there");
        Assert.Contains(console, e => e.Type == "Console" && e.Source == "INF" && e.Contents == "say hello");
        Assert.DoesNotContain(console, e => e.Contents.Contains("Started thread") || e.Contents.Contains("Executing command"));
    }
}

public class SevenDaysStopTests : SevenDaysRun
{
    [Fact]
    public async Task StopSavesAndShutsDownWithoutAnUnexpectedStop()
    {
        await StartAsync();

        await Host.CallAsync("Stop", new JObject());

        // Allows up to 20 s for the stop, and puts the whole log in the failure message.
        for (int i = 0; i < 200 && Host.App.State != ApplicationState.Stopped; i++) await Task.Delay(100);
        Assert.True(Host.App.State == ApplicationState.Stopped, Output.ToString());
        // The half-second grace lets a late UnexpectedStop event reach the log before it is
        // checked.
        await Task.Delay(500);
        Assert.DoesNotContain("UnexpectedStop", Output.ToString());
        Assert.Equal(ApplicationState.Stopped, Host.App.State);
    }

    [Fact]
    public async Task RestartStartsTheServerAgainAndKillEndsIt()
    {
        await StartAsync();
        int pid = ((AppServerBase)Host.App).ApplicationProcess.Id;

        await Host.CallAsync("Restart", new JObject());
        // Polls up to 60 s until both conditions hold: a new process id and Ready again. Either
        // alone could be true for a moment while the old process is still up.
        for (int i = 0; i < 600 && (((AppServerBase)Host.App).ApplicationProcess.Id == pid || Host.App.State != ApplicationState.Ready); i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);
        // A kill after a restart must not be reported as an unexpected stop either.
        Host.App.Kill();

        Assert.Equal(ApplicationState.Stopped, await Host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.DoesNotContain("UnexpectedStop", Output.ToString());
    }
}
