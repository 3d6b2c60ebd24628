using System.Diagnostics;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace Arma3Module.Tests;

/// <summary>
/// The module with steamcmdplugin and RCONPlugin in the example host; steamcmd and the server are
/// the stand-ins in stubs/steamcmd (the server answers BattlEye RCON on loopback). One at a time:
/// the BattlEye client waits only 500 ms for its login reply.
/// </summary>
[Collection("Arma3")]
public abstract class Arma3Run : IDisposable
{
    protected readonly SharedLog Output = new();
    protected readonly string Steam = Directory.CreateTempSubdirectory("arma3").FullName;
    protected Host Host;

    public void Dispose()
    {
        // Kills any server left running; errors are swallowed because the process may already have
        // exited or never have started.
        try { Host?.App.Kill(); } catch { }
    }

    protected async Task StartAsync(bool waitForReady = true)
    {
        // Walks up from the output directory until stubs/steamcmd is found; cp -a with "/." copies
        // the folder's contents, hidden files included, into Steam.
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "steamcmd"))) stubs = Path.GetDirectoryName(stubs)!;
        Process.Start("cp", ["-a", Path.Combine(stubs, "stubs", "steamcmd") + "/.", Steam]).WaitForExit();
        // This account matches the credentials passed to SteamUsernamePassword below.
        File.WriteAllText(Path.Combine(Steam, "accounts"), "bob:secret");
        var instance = Directory.CreateTempSubdirectory("instance").FullName;
        // The RCON port falls in 20000–31999. The escaped "Hi\\nBye" becomes JSON "Hi\nBye", a
        // real newline, which the config test expects to find as two quoted lines.
        File.WriteAllText(Path.Combine(instance, "Arma3Module.Arma3Config.json"),
            $"{{\"Arma3\":{{\"SteamCMDPath\":\"{Steam}\",\"RConPort\":{Random.Shared.Next(20000, 32000)},\"RCONConnectionDelay\":1000,\"ServerName\":\"Test Arma\",\"Motd\":\"Hi\\nBye\",\"Mods\":[\"@ace\",\"@cba a3\"]}}}}");
        Host = new Host(instance, Output.Writer);
        await Host.LoadAsync("Arma3Module", "steamcmdplugin", "RCONPlugin");

        await Host.CallAsync("SteamUsernamePassword", JObject.Parse("{\"username\":\"bob\",\"password\":\"secret\"}"));
        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;
        Assert.Equal(TaskState.Finished, await update.WaitForCompletionAsync(30000));
        await Host.CallAsync("Start", new JObject());
        if (waitForReady)
            Assert.Equal(ApplicationState.Ready, await Host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(60)));
    }

    protected async Task Seen(string text)
    {
        // Waits up to 100 × 100 ms, about 10 s, for the text to appear.
        for (int i = 0; i < 100 && !Output.ToString().Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, Output.ToString());
    }
}

public class Arma3StartTests : Arma3Run
{
    [Fact]
    public async Task InstallsThenStartsWithTheConfigAndArgumentsAndLogsInOverRcon()
    {
        await StartAsync();

        var dir = Path.Combine(Steam, "233780");
        var config = File.ReadAllText(Path.Combine(dir, "CONFIG_server.cfg"));
        Assert.Contains("hostname = \"Test Arma\";", config);
        Assert.Contains("\t\"Hi\",\t\"Bye\"", config);
        // The RCON password must be 32 hex characters and RCON bound to loopback.
        Assert.Matches(@"RConPassword [0-9a-f]{32}\nRConPort \d+\nRConIP 127.0.0.1", File.ReadAllText(Path.Combine(dir, "A3Master", "battleye", "beserver_x64.cfg")));
        // /proc cmdline holds argv split by NUL bytes, so "-mod=@ace;@cba a3" can be checked as a
        // single argument despite its space; this works on Linux only.
        var args = File.ReadAllText($"/proc/{((AppServerBase)Host.App).ApplicationProcess.Id}/cmdline").Split('\0');
        Assert.Contains("-port=2302", args);
        Assert.Contains("-config=CONFIG_server.cfg", args);
        Assert.Contains("-mod=@ace;@cba a3", args);
        await Seen("console: Player #0 Tester (127.0.0.1:2304) connected");
    }
}

public class Arma3PlayerTests : Arma3Run
{
    [Fact]
    public async Task JoinsAreSeenAndKickAndMessagesGoOverRcon()
    {
        await StartAsync();
        await Seen("event UserJoins");
        // Single also checks that exactly one user is listed.
        var player = Assert.Single(((IHasSimpleUserList)Host.App).Users);
        Assert.Equal("Tester", player.Name);

        await Host.CallAsync("SendMessage", JObject.Parse("{\"Message\":\"say -1 hello\"}"));
        await Seen("RCon admin #0: (Global) hello");
        await Host.CallAsync("KickUserById", JObject.FromObject(new { Id = player.Id }));

        await Seen("event UserLeaves");
        Assert.Empty(((IHasSimpleUserList)Host.App).Users);
    }
}

public class Arma3StopTests : Arma3Run
{
    [Fact]
    public async Task TickKeepsRconAliveAndRestartAndStopShutDownOverRcon()
    {
        await StartAsync();

        Host.Tick();
        await Seen("RCON keep-alive received");
        var bans = Path.Combine(Steam, "233780", "A3Master", "battleye", "bans.txt");
        // The bans file written before the restart must come through the restart and the stop
        // unchanged.
        File.WriteAllText(bans, "0123456789abcdef0123456789abcdef -1 cheating\n");
        await Host.CallAsync("Restart", new JObject());
        await Seen("Server shutting down");
        // The restart may take up to 600 × 100 ms to return to Ready.
        for (int i = 0; i < 600 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);
        await Host.CallAsync("Stop", new JObject());

        Assert.Equal(ApplicationState.Stopped, await Host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
        // Splitting on the message and taking one from the count gives its number of occurrences:
        // one for the restart and one for the stop.
        Assert.Equal(2, Output.ToString().Split("Server shutting down").Length - 1);
        Assert.Equal("0123456789abcdef0123456789abcdef -1 cheating\n", File.ReadAllText(bans));
    }

    [Fact]
    public async Task AStopBeforeRconIsUpEndsTheServerAndItStaysStopped()
    {
        await StartAsync(waitForReady: false);
        var process = ((AppServerBase)Host.App).ApplicationProcess;
        await Host.CallAsync("Stop", new JObject());

        Assert.Equal(ApplicationState.Stopped, await Host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(process.HasExited);
        // The state is checked again after two seconds to show that the stopped server is not
        // started again.
        await Task.Delay(2000);
        Assert.Equal(ApplicationState.Stopped, Host.App.State);
    }
}
