/*
 * Runs the module with the RCON plugin inside the example Host against the server copied from
 * stubs/fivem, and checks what the module writes, launches and logs. StartAsync must run first in
 * every test: it fills a temporary base directory, writes the module's JSON config into a new
 * instance directory, creates host and loads both assemblies. Tests then call actions such as
 * Start, Stop, Restart, SendConsole and Update by name. They observe the shared log text, which
 * Seen polls, and the App's state and process, which they await with 20-second caps. The update
 * test serves a tarball and a changelog from a local HttpListener and points git at a local
 * repository through environment variables.
 */
using System.Diagnostics;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace FiveMModule.Tests;

/// <summary>
/// The module with RCONPlugin in the example host, against the FXServer stand-in (stubs/fivem),
/// which logs over UDP and answers Quake-style rcon on loopback.
/// </summary>
public sealed class FiveMTests : IDisposable
{
    /// <summary>
    /// Host writes through output.Writer, and ToString returns everything logged so far, so Seen
    /// and the asserts search the whole run's text.
    /// </summary>
    private readonly SharedLog output = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty base directory,
    /// which becomes the server's BaseDirectory in the config.
    /// </summary>
    private readonly string baseDir = Directory.CreateTempSubdirectory("fivem").FullName;
    /// <summary>
    /// Stays null until StartAsync runs.
    /// </summary>
    private Host host;

    public void Dispose()
    {
        // Teardown kills the server so a failing test does not leave its process running; the null
        // check covers tests that never started, and any exception is swallowed so teardown cannot
        // fail the test.
        try { host?.App.Kill(); } catch { }
    }

    private static string Stubs()
    {
        // Walks up one folder at a time from the test binaries until a folder contains
        // stubs/fivem.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "fivem"))) stubs = Path.GetDirectoryName(stubs)!;
        return Path.Combine(stubs, "stubs", "fivem");
    }

    /// <summary>
    /// An empty licenceKey exercises the refusal, updateInfo fills UpdateInfoURL, and installed
    /// false leaves the base directory empty so that Update has to populate it.
    /// </summary>
    private async Task StartAsync(string licenceKey = "any-key", string updateInfo = "", bool installed = true)
    {
        if (installed)
        {
            // The trailing "/." makes cp copy the stub directory's contents, hidden files and
            // modes included, into baseDir rather than into a nested folder; WaitForExit ensures
            // the files exist before the config is written.
            Process.Start("cp", ["-a", Stubs() + "/.", baseDir]).WaitForExit();
            Directory.CreateDirectory(Path.Combine(baseDir, "server-data"));
            // This marker line must reappear in the generated server.cfg, as the first test
            // asserts.
            File.WriteAllText(Path.Combine(baseDir, "server-data", "user.cfg"), "set mysetting 1");
        }
        var instance = Directory.CreateTempSubdirectory("instance").FullName;
        // The file name is the module namespace plus the config class name, and doubled braces are
        // literal braces in the interpolated JSON. Values are inserted without escaping, so
        // baseDir and the key must contain no quotes or backslashes. The port is drawn from 20000
        // to 31999 to make clashes between parallel runs unlikely.
        File.WriteAllText(Path.Combine(instance, "FiveMModule.FiveMConfig.json"),
            $"{{\"ServerSettings\":{{\"BaseDirectory\":\"{baseDir}/\",\"IPBinding\":\"127.0.0.1\",\"Port\":{Random.Shared.Next(20000, 32000)},\"LicenseKey\":\"{licenceKey}\",\"Hostname\":\"Test FiveM\",\"ConnectingBannerURL\":\"http://banner\",\"Tags\":[\"bar\",\"racing\"],\"UpdateInfoURL\":\"{updateInfo}\"}}}}");
        host = new Host(instance, output.Writer);
        await host.LoadAsync("FiveMModule", "RCONPlugin");
    }

    private async Task Seen(string text)
    {
        // Polls every 100 ms for up to 100 rounds, about 10 seconds, then asserts, so a timeout
        // fails with the missing text.
        for (int i = 0; i < 100 && !output.ToString().Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, output.ToString());
    }

    [Fact]
    public async Task StartWritesServerCfgAndIsReadyAfterTheReadyLine()
    {
        await StartAsync();

        // CallAsync returns object; the Start action returns an ActionResult whose Status is true
        // when the start was accepted.
        Assert.True(((ActionResult)(await host.CallAsync("Start", new JObject()))!).Status);

        // WaitAsync throws TimeoutException after 20 seconds, so a server that never reports ready
        // fails here rather than hanging.
        Assert.Equal(ApplicationState.Ready, await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(20)));
        // server.cfg is generated at start: it carries the lines of user.cfg and adds the
        // hostname, the banner, tags joined with commas, a loopback UDP log address and a random
        // 32-hex-digit rcon password.
        var cfg = File.ReadAllLines(Path.Combine(baseDir, "server-data", "server.cfg"));
        Assert.Contains("set mysetting 1", cfg);
        Assert.Contains("set sv_hostname \"Test FiveM\"", cfg);
        Assert.Contains("sets banner_connecting \"http://banner\"", cfg);
        Assert.Contains("sets tags \"bar,racing\"", cfg);
        Assert.Contains(cfg, l => l.StartsWith("set udpLogAddress 127.0.0.1:"));
        Assert.Contains(cfg, l => System.Text.RegularExpressions.Regex.IsMatch(l, "^rcon_password [0-9a-f]{32}$"));
        // The launch arguments must name the v8 library folder under the base directory, followed
        // by a colon as one entry of a colon-separated list.
        Assert.Contains($"{baseDir}/server-bin/alpine/usr/lib/v8:", ((AppServerBase)host.App).ApplicationProcess.StartInfo.Arguments);
    }

    [Fact]
    public async Task AConfigThatCannotBeWrittenFailsTheStartAndAStopBeforeReadyKillsTheServer()
    {
        await StartAsync();
        var cfg = Path.Combine(baseDir, "server-data", "server.cfg");
        // A directory at server.cfg's path makes writing the file fail, so Start must report
        // failure and leave the state Stopped.
        Directory.CreateDirectory(cfg);
        Assert.False(((ActionResult)(await host.CallAsync("Start", new JObject()))!).Status);
        Assert.Equal(ApplicationState.Stopped, host.App.State);

        // Once the directory is removed, the same host can start again.
        Directory.Delete(cfg);
        Assert.True(((ActionResult)(await host.CallAsync("Start", new JObject()))!).Status);
        // Captured before Stop so the test can check afterwards that this very process exited.
        var process = ((AppServerBase)host.App).ApplicationProcess;
        // Stop comes right after Start, before the server is Ready, which is the case under test.
        await host.CallAsync("Stop", new JObject());
        Assert.Equal(ApplicationState.Stopped, await host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
        // Checks that the process itself ended within 5 seconds, not just that the reported state
        // changed.
        Assert.True(process.WaitForExit(5000));
    }

    [Fact]
    public async Task ABlankLicenceKeyIsRefused()
    {
        await StartAsync(licenceKey: "");

        // The blank key must be refused before anything is launched.
        var result = (ActionResult)(await host.CallAsync("Start", new JObject()))!;

        Assert.False(result.Status);
        Assert.Equal(ApplicationState.Stopped, host.App.State);
    }

    [Fact]
    public async Task PlayersAndChatComeFromTheLogAndCommandsGoOverRconUntilStop()
    {
        await StartAsync();
        await host.CallAsync("Start", new JObject());
        // Players come from the log the server sends over UDP; the join it logs at start produces
        // the UserJoins event.
        await Seen("event UserJoins");
        // Assert.Single both requires exactly one user and returns it.
        Assert.Equal("steam:110000100000001", Assert.Single(((IHasSimpleUserList)host.App).Users).Id);
        await Seen("console: hello");

        // SendConsole sends the kick over rcon; the server answers by logging the player leaving,
        // which raises UserLeaves.
        await host.CallAsync("SendConsole", JObject.Parse("{\"Input\":\"clientkick 1 bye\"}"));
        await Seen("event UserLeaves");

        await host.CallAsync("Stop", new JObject());
        Assert.Equal(ApplicationState.Stopped, await host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
        // Stop is expected to send a shutdown command with this message over rcon, which then
        // appears as a console line.
        await Seen("console: shutdown \"Server shutting down\"");
    }

    [Fact]
    public async Task KillEndsTheServerWithoutARestart()
    {
        await StartAsync();
        await host.CallAsync("Start", new JObject());
        await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(20));
        int pid = ((AppServerBase)host.App).ApplicationProcess.Id;

        host.App.Kill();

        Assert.Equal(ApplicationState.Stopped, await host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
        // GetProcessById throws ArgumentException when no process has that id, which proves the
        // killed server is gone.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }

    [Fact]
    public async Task RestartStartsANewServerAfterGoodbye()
    {
        await StartAsync();
        await host.CallAsync("Start", new JObject());
        await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(20));
        int pid = ((AppServerBase)host.App).ApplicationProcess.Id;

        await host.CallAsync("Restart", new JObject());

        // Waits up to 200 rounds of 100 ms for both a new process id and the Ready state, since
        // Ready alone could still belong to the old server before it stops.
        for (int i = 0; i < 200 && (((AppServerBase)host.App).ApplicationProcess.Id == pid || host.App.State != ApplicationState.Ready); i++) await Task.Delay(100);
        // The whole log is the failure message, to show how far the restart got.
        Assert.True(host.App.State == ApplicationState.Ready, output.ToString());
        Assert.NotEqual(pid, ((AppServerBase)host.App).ApplicationProcess.Id);
    }

    [Fact]
    public async Task UpdateDownloadsUnpacksFetchesServerDataAndCopiesTheResource()
    {
        var work = Directory.CreateTempSubdirectory("fxupdate").FullName;
        // fx.tar holds the stub's server-bin tree and is what the listener serves for every path
        // except /changelog.
        Process.Start("tar", ["cf", Path.Combine(work, "fx.tar"), "-C", Path.Combine(Stubs(), "server-bin"), "."]).WaitForExit();
        var repo = Path.Combine(work, "cfx-server-data");
        // Builds a local repository with one commit containing resources.txt; the -c options give
        // the commit an author without needing any global git config.
        Process.Start("sh", ["-c", $"git init -q {repo} && cd {repo} && echo data > resources.txt && git add . && git -c user.email=t@t -c user.name=t commit -qm data"]).WaitForExit();
        // These three variables add one config entry to every git run by this process and its
        // children: a url insteadOf rule that rewrites the remote address to the local repository.
        // They are process-wide and stay set after this test.
        Environment.SetEnvironmentVariable("GIT_CONFIG_COUNT", "1");
        Environment.SetEnvironmentVariable("GIT_CONFIG_KEY_0", $"url.file://{repo}.insteadOf");
        Environment.SetEnvironmentVariable("GIT_CONFIG_VALUE_0", "https://github.com/citizenfx/cfx-server-data.git");

        int port = Random.Shared.Next(20000, 32000);
        using var http = new System.Net.HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Answers requests until the listener stops; /changelog returns JSON whose
        // recommended_download points back at this listener, while latest_download holds only "x",
        // so only the recommended link leads to the archive.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                byte[] body = ctx.Request.Url!.AbsolutePath == "/changelog"
                    ? System.Text.Encoding.UTF8.GetBytes($"{{\"recommended_download\":\"http://127.0.0.1:{port}/artifacts/fx.tar\",\"latest_download\":\"x\"}}")
                    : File.ReadAllBytes(Path.Combine(work, "fx.tar"));
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // installed false: the base directory starts empty and everything in it must come from the
        // update.
        await StartAsync(updateInfo: $"http://127.0.0.1:{port}/changelog", installed: false);

        var task = (RunningTask)(await host.CallAsync("Update", new JObject()))!;

        // Comparing state and reason as one pair puts the failure reason into the assertion
        // message.
        Assert.Equal((TaskState.Finished, ""), (await task.WaitForCompletionAsync(30000), task.Reason));
        // Checks the downloaded archive was unpacked into server-bin.
        Assert.True(File.Exists(Path.Combine(baseDir, "server-bin", "alpine", "opt", "cfx-server", "ld-musl-x86_64.so.1")));
        // Checks server-data was cloned from the local repository.
        Assert.Equal("data", File.ReadAllText(Path.Combine(baseDir, "server-data", "resources.txt")).Trim());
        // Checks the module's own resource was copied under server-data/resources.
        Assert.True(File.Exists(Path.Combine(baseDir, "server-data", "resources", "AMPFiveMIntegrationServer", "fxmanifest.lua")));
        // The downloaded archive must be removed after unpacking.
        Assert.False(File.Exists(Path.Combine(baseDir, "fx.tar")));
        // Updating must not leave the server running.
        Assert.Equal(ApplicationState.Stopped, host.App.State);
    }
}
