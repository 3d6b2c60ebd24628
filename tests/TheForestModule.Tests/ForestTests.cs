/*
 * Runs TheForestModule with steamcmdplugin in the example Host against a copy of stubs/steamcmd.
 * StartHostAsync copies the files, writes the config and loads the host; InstallAsync runs Update
 * to completion; the tests then call Start, Stop or Restart and check the log, the console entries
 * and the live process. Each test must call them in that order, because Start needs the installed
 * server. CommandLine reads the arguments of the running server from /proc, so these tests depend
 * on Linux.
 */
using System.Diagnostics;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace TheForestModule.Tests;

/// <summary>
/// The module and steamcmdplugin in the example host, with the steamcmd stand-in and the game
/// server stand-in it installs (stubs/steamcmd).
/// </summary>
public sealed class ForestTests : IDisposable
{
    private readonly SharedLog output = new();
    private readonly string steam = Directory.CreateTempSubdirectory("forest").FullName;
    private Host host;

    public void Dispose()
    {
        // Errors are swallowed because host is null if StartHostAsync failed, and the process may
        // already be gone.
        try { host?.App.Kill(); } catch { }
    }

    private static string Stubs()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "steamcmd"))) dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, "stubs", "steamcmd");
    }

    private async Task StartHostAsync(string gameplay = "{}")
    {
        // cp -a with "/." copies the contents, hidden files and modes included, into steam, and
        // WaitForExit ensures the copy is done before loading.
        Process.Start("cp", ["-a", Stubs() + "/.", steam]).WaitForExit();
        var instance = Directory.CreateTempSubdirectory("instance").FullName;
        // The Config section sets the server name, port and VAC flag; gameplay is spliced in as
        // raw JSON and must be an object literal.
        File.WriteAllText(Path.Combine(instance, "TheForestModule.ForestServerConfig.json"),
            $"{{\"Config\":{{\"SteamCMDPath\":\"{steam}\",\"ServerName\":\"Test Forest\",\"ServerGamePort\":28015,\"EnableVAC\":false}},\"Gameplay\":{gameplay}}}");
        host = new Host(instance, output.Writer);
        await host.LoadAsync("TheForestModule", "steamcmdplugin");
    }

    private async Task InstallAsync()
    {
        var task = (RunningTask)(await host.CallAsync("Update", new JObject()))!;
        Assert.Equal(TaskState.Finished, await task.WaitForCompletionAsync(30000));
    }

    /// <summary>
    /// /proc/&lt;pid&gt;/cmdline separates arguments with NUL bytes, so splitting on '\0' gives the
    /// argument list plus a trailing empty entry.
    /// </summary>
    private string[] CommandLine() =>
        File.ReadAllText($"/proc/{((AppServerBase)host.App).ApplicationProcess.Id}/cmdline").Split('\0');

    [Fact]
    public async Task UpdateInstallsTheServerThroughSteamcmdAndShowsProgress()
    {
        await StartHostAsync();
        await host.CallAsync("Stop", new JObject());

        await InstallAsync();

        Assert.True(File.Exists(Path.Combine(steam, "556450", "TheForestDedicatedServer")));
        var console = ((IHasReadableConsole)host.App).GetEntriesSince().ToList();
        // Install progress must reach the readable console as entries whose source is SteamCMD.
        Assert.Contains(console, e => e.Source == "SteamCMD" && e.Contents.Contains("progress: 40.00"));
        Assert.Equal(ApplicationState.Stopped, host.App.State);
    }

    [Fact]
    public async Task StartPassesTheTaggedSettingsOnTheCommandLine()
    {
        await StartHostAsync("{\"VeganMode\":true,\"GameDifficulty\":\"Hard\"}");
        await InstallAsync();

        await host.CallAsync("Start", new JObject());

        // No wait is used, so Start must return only after the app has reached Ready.
        Assert.Equal(ApplicationState.Ready, host.App.State);
        var args = CommandLine();
        // Each value is read from the argument right after its flag.
        Assert.Equal("28015", args[Array.IndexOf(args, "-servergameport") + 1]);
        Assert.Equal("Test Forest", args[Array.IndexOf(args, "-servername") + 1]);
        Assert.Equal("Hard", args[Array.IndexOf(args, "-difficulty") + 1]);
        // Boolean settings appear as bare flags only when true; the false ones, VAC off here, and
        // the empty password leave no flag at all.
        Assert.Contains("-veganmode", args);
        Assert.DoesNotContain("-vegetarianmode", args);
        Assert.DoesNotContain("-enableVAC", args);
        Assert.DoesNotContain("-serverpassword", args);
    }

    [Fact]
    public async Task RestartStartsAgainAndStopsAreReportedNormalOrUnexpected()
    {
        await StartHostAsync();
        await InstallAsync();
        await host.CallAsync("Start", new JObject());
        int first = ((AppServerBase)host.App).ApplicationProcess.Id;

        await host.CallAsync("Restart", new JObject());
        Assert.Equal(ApplicationState.Ready, await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.NotEqual(first, ((AppServerBase)host.App).ApplicationProcess.Id);
        // The stop that is part of the restart must be logged as NormalStop.
        Assert.Contains("event NormalStop", output.ToString());

        // Killing the server from outside the module must be reported as UnexpectedStop and leave
        // the state Stopped.
        Process.GetProcessById(((AppServerBase)host.App).ApplicationProcess.Id).Kill();
        for (int i = 0; i < 100 && !output.ToString().Contains("event UnexpectedStop"); i++) await Task.Delay(100);
        Assert.Contains("event UnexpectedStop", output.ToString());
        Assert.Equal(ApplicationState.Stopped, host.App.State);
    }
}
