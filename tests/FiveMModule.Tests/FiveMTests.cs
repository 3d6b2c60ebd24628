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
    private readonly StringWriter output = new();
    private readonly string baseDir = Directory.CreateTempSubdirectory("fivem").FullName;
    private Host host;

    public void Dispose()
    {
        try { host?.App.Kill(); } catch { }
    }

    private async Task StartAsync(string licenceKey = "any-key")
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "fivem"))) stubs = Path.GetDirectoryName(stubs)!;
        Process.Start("cp", ["-a", Path.Combine(stubs, "stubs", "fivem") + "/.", baseDir]).WaitForExit();
        Directory.CreateDirectory(Path.Combine(baseDir, "server-data"));
        File.WriteAllText(Path.Combine(baseDir, "server-data", "user.cfg"), "set mysetting 1");
        var instance = Directory.CreateTempSubdirectory("instance").FullName;
        File.WriteAllText(Path.Combine(instance, "FiveMModule.FiveMConfig.json"),
            $"{{\"ServerSettings\":{{\"BaseDirectory\":\"{baseDir}/\",\"IPBinding\":\"127.0.0.1\",\"Port\":{Random.Shared.Next(20000, 32000)},\"LicenseKey\":\"{licenceKey}\",\"Hostname\":\"Test FiveM\",\"ConnectingBannerURL\":\"http://banner\"}}}}");
        host = new Host(instance, TextWriter.Synchronized(output));
        await host.LoadAsync("FiveMModule", "RCONPlugin");
    }

    private async Task Seen(string text)
    {
        for (int i = 0; i < 100 && !output.ToString().Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, output.ToString());
    }

    [Fact]
    public async Task StartWritesServerCfgAndIsReadyAfterTheReadyLine()
    {
        await StartAsync();

        Assert.True(((ActionResult)(await host.CallAsync("Start", new JObject()))!).Status);

        Assert.Equal(ApplicationState.Ready, await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(20)));
        var cfg = File.ReadAllLines(Path.Combine(baseDir, "server-data", "server.cfg"));
        Assert.Contains("set mysetting 1", cfg);
        Assert.Contains("set sv_hostname \"Test FiveM\"", cfg);
        Assert.Contains("sets banner_connecting \"http://banner\"", cfg);
        Assert.Contains(cfg, l => l.StartsWith("set udpLogAddress 127.0.0.1:"));
        Assert.Contains(cfg, l => System.Text.RegularExpressions.Regex.IsMatch(l, "^rcon_password [0-9a-f]{32}$"));
    }

    [Fact]
    public async Task ABlankLicenceKeyIsRefused()
    {
        await StartAsync(licenceKey: "");

        var result = (ActionResult)(await host.CallAsync("Start", new JObject()))!;

        Assert.False(result.Status);
        Assert.Equal(ApplicationState.Stopped, host.App.State);
    }

    [Fact]
    public async Task PlayersAndChatComeFromTheLogAndCommandsGoOverRconUntilStop()
    {
        await StartAsync();
        await host.CallAsync("Start", new JObject());
        await Seen("event UserJoins");
        Assert.Equal("steam:110000100000001", Assert.Single(((IHasSimpleUserList)host.App).Users).Id);
        await Seen("console: hello");

        await host.CallAsync("SendConsole", JObject.Parse("{\"Input\":\"clientkick 1 bye\"}"));
        await Seen("event UserLeaves");

        await host.CallAsync("Stop", new JObject());
        Assert.Equal(ApplicationState.Stopped, await host.App.WaitForStateAsync(ApplicationState.Stopped).WaitAsync(TimeSpan.FromSeconds(20)));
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
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }
}
