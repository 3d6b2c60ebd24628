/*
 * GenericRun is the shared base of the generic module test classes. LoadAsync copies the Python
 * server into the instance, merges per-test App, Console and Limits values into a fixed example
 * config, writes that config and a settings manifest, then creates a new Host and loads the module
 * with the SteamCMD and RCON plugins. Tests drive the Host through named actions, and StartAsync,
 * Seen and Stopped poll the App's state or the log text every 100 ms. LoadAsync can run more than
 * once in a test; each call replaces Host with a new one over the same instance directory.
 */
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace GenericModule.Tests;

/// <summary>
/// The module with steamcmdplugin and RCONPlugin in the example host, configured to run the
/// stand-in server stubs/generic/server.py.
/// </summary>
public abstract class GenericRun : IDisposable
{
    /// <summary>
    /// The Host writes here, and Seen searches the accumulated text.
    /// </summary>
    protected readonly SharedLog Output = new();
    /// <summary>
    /// A fresh directory per test, since xUnit creates a new instance for each test.
    /// </summary>
    protected readonly string Instance = Directory.CreateTempSubdirectory("generic").FullName;
    protected Host Host;

    public void Dispose()
    {
        // Kills the last loaded server on teardown; null is covered and any exception is
        // swallowed.
        try { Host?.App.Kill(); } catch { }
    }

    /// <summary>
    /// The example configuration from the README, with the given App and Console values merged in.
    /// </summary>
    protected async Task LoadAsync(object? app = null, object? console = null, object? limits = null, string manifest = "", Action<Host>? register = null, bool keepConfig = false)
    {
        // The server script is overwritten on every load so each Host starts from the same file.
        Directory.CreateDirectory(Path.Combine(Instance, "generic"));
        File.Copy(Path.Combine(Stubs, "generic", "server.py"), Path.Combine(Instance, "generic", "server.py"), true);
        // The module expands the {…} placeholders itself: {$FormattedArgs} renders every
        // IncludeInCommandLine setting through CommandLineParameterFormat, and the port
        // placeholder takes the port with that Ref. With the default manifest this gives
        // "--name=My Server --port 27015".
        var config = JObject.Parse("""
        {
          "App": {
            "DisplayName": "Stand-in Server", "ExecutableLinux": "server.py",
            "CommandLineArgs": "{$FormattedArgs} --port {GenericModule.App.Ports.$GamePort}", "CommandLineParameterFormat": "--{0}={1}",
            "Ports": [ { "Ref": "GamePort", "Name": "Game Port", "Port": 27015, "Protocol": "UDP" } ],
            "AppSettings": { "GenericModule.App.ServerName": "My Server" },
            "ExitMethod": "String", "ExitString": "stop"
          },
          "Console": {
            "AppReadyRegex": "^Ready$", "UserJoinRegex": "^(?<username>\\w+) joined$", "UserLeaveRegex": "^(?<username>\\w+) left$",
            "UserChatRegex": "^<(?<username>\\w+)> (?<message>.+)$", "MetricsRegex": "^TPS (?<TPS>[\\d.]+)$"
          }
        }
        """);
        // Both roots get a trailing slash, because stages concatenate names directly onto
        // {$FullRootDir}, as in "{$FullRootDir}data".
        config["App"]!["RootDir"] = config["App"]!["BaseDirectory"] = Path.Combine(Instance, "generic") + "/";
        ((JObject)config["App"]!).Merge(JObject.FromObject(app ?? new { }));
        ((JObject)config["Console"]!).Merge(JObject.FromObject(console ?? new { }));
        // Limits are not merged: a test's object becomes the whole section, and it is empty
        // otherwise.
        config["Limits"] = JObject.FromObject(limits ?? new { });
        // keepConfig reuses the config written by an earlier load, so a reload can pick up other
        // files written in between without losing that load's App values.
        if (!keepConfig)
            File.WriteAllText(Path.Combine(Instance, "GenericModule.GenericModuleConfig.json"), config.ToString());
        // The default manifest makes ServerName required and passes it as the name parameter on
        // the command line and in config files.
        File.WriteAllText(Path.Combine(Instance, "GenericModule.SettingsManifest.json"), manifest != "" ? manifest :
            """[ { "DisplayName": "Server Name", "FieldName": "GenericModule.App.ServerName", "ParamFieldName": "name", "IncludeInCommandLine": true, "IncludeInConfigFile": true, "Required": true } ]""");
        Host = new Host(Instance, Output.Writer);
        // register runs before the assemblies load, so a feature registered here is in the
        // container when the plugins look for it.
        register?.Invoke(Host);
        await Host.LoadAsync("GenericModule", "steamcmdplugin", "RCONPlugin");
    }

    protected static string Stubs
    {
        get
        {
            // Climbs from the test binaries until a folder holds stubs/generic, then returns the
            // stubs folder itself so other stubs, such as steamcmd, can be reached.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "generic"))) dir = Path.GetDirectoryName(dir)!;
            return Path.Combine(dir, "stubs");
        }
    }

    protected async Task StartAsync()
    {
        Assert.True(((ActionResult)(await Host.CallAsync("Start", new JObject()))!).Status);
        // Waits up to 200 rounds of 100 ms, about 20 seconds, for Ready.
        for (int i = 0; i < 200 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);
    }

    protected async Task Seen(string text, int seconds = 10)
    {
        // seconds times ten rounds of 100 ms, so the default is about 10 seconds.
        for (int i = 0; i < seconds * 10 && !Output.ToString().Contains(text); i++) await Task.Delay(100);
        // The whole log is the failure message.
        Assert.True(Output.ToString().Contains(text), Output.ToString());
    }

    protected async Task Stopped()
    {
        // Waits about 10 seconds for Stopped.
        for (int i = 0; i < 100 && Host.App.State != ApplicationState.Stopped; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Stopped, Host.App.State);
    }
}

public class GenericStartTests : GenericRun
{
    [Fact]
    public async Task StartBuildsTheCommandLineAndEnvironmentFromTheSettingsAndIsReadyOnTheRegex()
    {
        // The environment value uses a setting placeholder that must be expanded before the server
        // is launched.
        await LoadAsync(new { EnvironmentVariables = new Dictionary<string, string> { ["GAME_NAME"] = "{GenericModule.App.ServerName}" } });

        await StartAsync();

        // The server prints its own arguments and environment, so these lines show what it was
        // actually given.
        await Seen("console: Arguments: --name=My Server --port 27015");
        await Seen("console: Environment: GAME_NAME=My Server");
    }

    [Fact]
    public async Task ARequiredSettingMustBeSetAndNoIndicatorIsReadyAtOnce()
    {
        // Password is required but has no value, so Start must be refused without launching.
        await LoadAsync(manifest: """[ { "DisplayName": "Password", "FieldName": "GenericModule.App.Password", "Required": true } ]""");
        var refused = (ActionResult)(await Host.CallAsync("Start", new JObject()))!;
        Assert.False(refused.Status);
        Assert.Equal(ApplicationState.Stopped, Host.App.State);

        // A missing executable is only discovered at launch, so the log shows a transition to
        // Failed, and Stop brings the state back to Stopped.
        await LoadAsync(new { ExecutableLinux = "missing.py" });
        await Host.CallAsync("Start", new JObject());
        await Seen("\"NextState\":\"Failed\"");
        await Host.CallAsync("Stop", new JObject());
        Assert.Equal(ApplicationState.Stopped, Host.App.State);

        // With NoIndicator the app is Ready without any console line, and the regex never matches,
        // so only the mode can make StartAsync pass.
        await LoadAsync(new { ApplicationReadyMode = "NoIndicator" }, new { AppReadyRegex = "^never$" });
        await StartAsync();
    }
}

public class GenericConsoleTests : GenericRun
{
    [Fact]
    public async Task PlayersChatAndMetricsComeFromTheConfiguredRegexesAndHiddenLinesStayOut()
    {
        // Lines matching ThrowawayMessageRegex are dropped from the log, and lines matching
        // FilterMatchRegex are rewritten: "[Server] hi" becomes "Server says: hi".
        await LoadAsync(console: new { ThrowawayMessageRegex = "^Unknown command: secret$", FilterMatchRegex = "^\\[Server\\] (.+)$", FilterMatchReplacement = "Server says: $1" });
        await StartAsync();
        // The server prints a chat line and Alice's join at start, which raise these events.
        await Seen("event PlayerChats");
        await Seen("event FirstUserJoins");

        Assert.Equal("Alice", Assert.Single(((IHasSimpleUserList)Host.App).Users).Name);
        // The TPS value comes from a "TPS 20" line through the named group; RawValue stays 0 until
        // it is parsed, hence the poll of up to 5 seconds.
        var tps = ((IReportMetrics)Host.App).Metrics["TPS"];
        for (int i = 0; i < 50 && tps.RawValue == 0; i++) await Task.Delay(100);
        Assert.Equal(20, tps.RawValue);
        // The server answers this with "Unknown command: secret", which the throwaway regex must
        // keep out of the log.
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"secret\"}"));
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"say hi\"}"));
        // Zed never joined, so his leave line must leave the single-user list unchanged.
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"kick Zed\"}"));
        await Seen("console: Zed left");
        Assert.Single(((IHasSimpleUserList)Host.App).Users);
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"kick Alice\"}"));
        // LastUserLeaves fires when the list becomes empty.
        await Seen("event LastUserLeaves");

        Assert.Empty(((IHasSimpleUserList)Host.App).Users);
        Assert.Contains("console: Server says: hi", Output.ToString());
        Assert.DoesNotContain("secret", Output.ToString());
    }
}

public class GenericStopTests : GenericRun
{
    [Fact]
    public async Task StopWritesTheExitStringAndRestartStartsAgain()
    {
        await LoadAsync();
        await StartAsync();
        // A restart stops with the exit string "stop" on the server's input, which makes it print
        // "Stopping server", then starts it again.
        await Host.CallAsync("Restart", new JObject());
        await Seen("console: Stopping server");
        for (int i = 0; i < 100 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);
        await Host.CallAsync("Stop", new JObject());

        await Stopped();
    }

    [Fact]
    public async Task OnLinuxTheLinuxExitMethodsSignalIsSent()
    {
        // On Linux the signal given in ExitMethodLinux is sent instead of the exit string; the
        // server reports signal 15.
        await LoadAsync(new { ExitMethodLinux = "SIGTERM" });
        await StartAsync();

        await Host.CallAsync("Stop", new JObject());

        await Stopped();
        Assert.Contains("console: Caught signal 15", Output.ToString());
    }

    [Fact]
    public async Task WithNoExitMethodTheTimeoutKillsTheServer()
    {
        // With no exit method nothing is sent to the server, so it never prints "Stopping server";
        // it is killed once the 1-second timeout passes.
        await LoadAsync(new { ExitMethod = "None", ExitTimeout = 1 });
        await StartAsync();

        await Host.CallAsync("Stop", new JObject());

        await Stopped();
        Assert.DoesNotContain("Stopping server", Output.ToString());
    }

    [Fact]
    public async Task ACrashRestartsTheServerUntilTheRetryLimit()
    {
        // With two retries allowed, a crash brings the server back to Ready.
        await LoadAsync(limits: new { AutoRetryCount = 2 });
        await StartAsync();
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"crash\"}"));
        // The restart waits 3 seconds in Stopped.
        for (int i = 0; i < 100 && Host.App.State == ApplicationState.Ready; i++) await Task.Delay(100);
        for (int i = 0; i < 200 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);

        // With a retry count of 1 the same crash ends in Failed instead of a restart.
        await LoadAsync(limits: new { AutoRetryCount = 1 });
        await StartAsync();
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"crash\"}"));
        for (int i = 0; i < 50 && Host.App.State != ApplicationState.Failed; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Failed, Host.App.State);
    }
}

public class GenericAdminTests : GenericRun
{
    [Fact]
    public async Task ConsoleInputGoesOverTelnetWhenThatIsTheAdminMethod()
    {
        // The admin port goes in Ports, AdminPortRef names it, and the server is told on its
        // command line to accept telnet on that port with the expanded admin password.
        int port = Random.Shared.Next(20000, 32000);
        await LoadAsync(new
        {
            AdminMethod = "TelnetRCON", AdminPortRef = "AdminPort", RemoteAdminPassword = "secret", RCONConnectDelaySeconds = 0,
            CommandLineArgs = "--telnet {GenericModule.App.Ports.$AdminPort} {$RemoteAdminPassword}",
            Ports = new object[] { new { Ref = "AdminPort", Name = "Admin Port", Port = port, Protocol = "TCP" } }
        });
        await StartAsync();
        // The telnet client dials five seconds after connecting starts and logs in seven seconds later.
        await Seen("console: Telnet client logged in", 30);

        // With TelnetRCON as the admin method, console input travels over the telnet connection,
        // and the server echoes the say as a "[Server]" line.
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"say over telnet\"}"));

        await Seen("[Server] over telnet");
    }
}
