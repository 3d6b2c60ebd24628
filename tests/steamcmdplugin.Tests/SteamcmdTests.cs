/*
 * Drives Steamcmdhelper directly. The host loads steamcmdplugin beside ProductStockCheckerModule,
 * and the helper comes from the feature manager. StartAsync puts steamcmd.sh and an accounts file
 * into a temp folder, loads the host and points the helper at an app and at that folder. Depot
 * lays out depots/<name> with a payload, a build id and an optional login marker, for the script
 * to install from. Each test then runs UpdateAndInstallApplication and checks the task state and
 * reason, the events, the log, the installed files or the generated script. Settings changed on
 * the store between runs apply to the next run.
 */
using System.Net;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;
using steamcmdplugin;
using Unity;

namespace steamcmdplugin.Tests;

/// <summary>
/// The plug-in as the example host joins it (beside a module with no process), driving the
/// steamcmd stand-in in a folder of its own.
/// </summary>
public sealed class SteamcmdTests : IDisposable
{
    private readonly string steam = Directory.CreateTempSubdirectory("steamcmd").FullName;
    private readonly SharedLog output = new();
    private Host host;
    private Steamcmdhelper helper;
    private SteamCMDSettings settings;

    public void Dispose() => helper?.Dispose();

    private async Task StartAsync(int appId, params string[] accounts)
    {
        // steamcmd.sh sits beside the test binaries and is copied into the working folder that the
        // helper runs in.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "steamcmd.sh"), Path.Combine(steam, "steamcmd.sh"));
        // One account per line, in the form used below: user:password or user:password:code. The
        // file is written even when it is empty.
        File.WriteAllLines(Path.Combine(steam, "accounts"), accounts);
        host = new Host(Directory.CreateTempSubdirectory("instance").FullName, output.Writer);
        await host.LoadAsync("ProductStockCheckerModule", "steamcmdplugin");
        helper = host.Container.Resolve<IFeatureManager>().RequestFeature<Steamcmdhelper>();
        // Parts[1] is steamcmdplugin, the second name given to LoadAsync, and it has exactly one
        // settings store.
        settings = (SteamCMDSettings)host.Parts[1].SettingStores.Single();
        // GetAppInfo looks the app up by its id, and every run then works under steam.
        helper.CurrentApp = helper.GetAppInfo(appId);
        helper.WorkingDirectory = steam;
    }

    private void Depot(string name, string buildId, bool loginRequired = false)
    {
        var dir = Directory.CreateDirectory(Path.Combine(steam, "depots", name)).FullName;
        // A 5000-byte payload, the build id the manifest should report, and an empty marker file
        // that makes the app require a login.
        File.WriteAllText(Path.Combine(dir, "server.bin"), new string('x', 5000));
        File.WriteAllText(Path.Combine(dir, ".buildid"), buildId);
        if (loginRequired) File.WriteAllText(Path.Combine(dir, ".login_required"), "");
    }

    private async Task WaitForOutput(string text)
    {
        for (int i = 0; i < 100 && !output.ToString().Contains(text); i++) await Task.Delay(100);
        Assert.Contains(text, output.ToString());
    }

    [Fact]
    public async Task InstallsAnAppWithProgressAndReadsItsManifest()
    {
        await StartAsync(556450);
        Depot("556450", "7");
        var progress = new List<int>();
        var console = new List<string>();
        // Handlers are attached before the run starts so that no event is missed.
        helper.UpdateProgressChange += (_, e) => progress.Add(e.Progress);
        helper.SteamCMDConsoleOutput += (_, e) => console.Add(e.Data);

        var task = helper.UpdateAndInstallApplication("The Forest");

        Assert.Equal(TaskState.Finished, await task.WaitForCompletionAsync(30000));
        // Progress must pass 40 on the way and end at 100.
        Assert.Contains(40, progress);
        Assert.Equal(100, progress.Last());
        Assert.Contains("Success! App '556450' fully installed.", console);
        Assert.True(File.Exists(Path.Combine(steam, "556450", "server.bin")));
        // The manifest's buildid must equal the depot's .buildid, which is "7" here.
        Assert.Equal("7", (string)(await helper.GetCurrentAppManifest())!["AppState"]!["buildid"]!);
        // The script file steamscript.dat must be deleted after the run when KeepSteamCMDScripts
        // is off.
        Assert.False(File.Exists(Path.Combine(steam, "steamscript.dat")));
    }

    [Fact]
    public async Task AnErrorLineEndsTheTaskFailed()
    {
        await StartAsync(294420);

        var task = helper.UpdateAndInstallApplication("7 Days to Die");

        Assert.Equal(TaskState.Failed, await task.WaitForCompletionAsync(30000));
        // The error line sets both the Failed state and this exact reason.
        Assert.Equal("Failed to install app '294420' (Invalid Platform)", task.Reason);
    }

    [Fact]
    public async Task ScriptCarriesBetaThrottleAndWorkshopItems()
    {
        await StartAsync(556450);
        Depot("556450@beta1", "9");
        Directory.CreateDirectory(Path.Combine(steam, "depots", "workshop", "242760", "111"));
        // Kept scripts are renamed steamscript.dat-<suffix>. Throttle 2 must become
        // set_download_throttle 2048 (2 × 1024), and with Validate off, app_update has no validate
        // flag.
        settings.SteamUpdateSettings.KeepSteamCMDScripts = true;
        settings.SteamUpdateSettings.ThrottleDownloadSpeed = 2;
        settings.SteamUpdateSettings.SteamCMDBetaPassword = "pw";
        helper.Validate = false;

        Assert.Equal(TaskState.Finished, await helper.UpdateAndInstallApplication("The Forest", "beta1", []).WaitForCompletionAsync(30000));
        var kept = Assert.Single(Directory.GetFiles(steam, "steamscript.dat-*"));
        // The exact script, in order: install folder, anonymous login, throttle, update with the
        // beta and its password, quit.
        Assert.Equal(["force_install_dir \"556450\"", "login \"anonymous\"", "set_download_throttle 2048", "app_update 556450 -beta beta1 -betapassword pw", "quit"], File.ReadAllLines(kept));
        File.Delete(kept);

        // The workshop list holds "111" and a blank id. The item must appear as
        // workshop_download_item 242760 111 and land under the app's steamapps/workshop/content
        // folder.
        Assert.Equal(TaskState.Finished, await helper.UpdateAndInstallApplication("The Forest", "beta1", ["111", " "]).WaitForCompletionAsync(30000));
        Assert.Contains(Directory.GetFiles(steam, "steamscript.dat-*").SelectMany(File.ReadAllLines), l => l == "workshop_download_item 242760 111");
        Assert.True(Directory.Exists(Path.Combine(steam, "556450", "steamapps", "workshop", "content", "242760", "111")));
    }

    [Fact]
    public async Task SignInUsesTheGivenCredentialsAndTheSteamGuardCode()
    {
        await StartAsync(233780, "bob:secret:12345");
        Depot("233780", "3", loginRequired: true);

        var refused = helper.UpdateAndInstallApplication("Arma 3");
        // With no account set, the run is cancelled and asks for credentials through the
        // steam_NoUsernamePassword message.
        Assert.Equal(TaskState.Cancelled, await refused.WaitForCompletionAsync(30000));
        Assert.Contains("message: steam_NoUsernamePassword", output.ToString());

        await host.CallAsync("SteamUsernamePassword", JObject.Parse("{\"username\":\"bob\",\"password\":\"secret\"}"));
        var task = helper.UpdateAndInstallApplication("Arma 3");
        // The accounts line bob:secret:12345 carries a guard code, so the run pauses on
        // steam_SteamGuardReq until SteamGuardCode supplies 12345.
        await WaitForOutput("message: steam_SteamGuardReq");
        await host.CallAsync("SteamGuardCode", JObject.Parse("{\"code\":\"12345\"}"));

        Assert.Equal(TaskState.Finished, await task.WaitForCompletionAsync(30000));
        Assert.True(File.Exists(Path.Combine(steam, "233780", "server.bin")));
    }

    [Fact]
    public async Task AWrongPasswordCancelsAndForgetsTheCredentials()
    {
        await StartAsync(233780, "bob:secret");
        Depot("233780", "3", loginRequired: true);
        await host.CallAsync("SteamUsernamePassword", JObject.Parse("{\"username\":\"bob\",\"password\":\"wrong\"}"));

        var ended = new TaskCompletionSource();
        // A progress event flagged Error signals that the run is over.
        helper.UpdateProgressChange += (_, e) => { if (e.Error) ended.TrySetResult(); };
        var task = helper.UpdateAndInstallApplication("Arma 3");

        Assert.Equal(TaskState.Cancelled, await task.WaitForCompletionAsync(30000));
        // The credentials are read once the run is over, after steamcmd has exited.
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // After the rejected login the helper falls back to anonymous with no password.
        Assert.Equal("anonymous", helper.Username);
        Assert.Null(helper.Password);
    }

    [Fact]
    public async Task NoSubscriptionAbortsAndStopsSteamcmdSoTheNextUpdateRuns()
    {
        await StartAsync(556450);
        Depot("556450", "7", loginRequired: true);

        var refused = helper.UpdateAndInstallApplication("The Forest");
        Assert.Equal(TaskState.Cancelled, await refused.WaitForCompletionAsync(30000));
        // The login marker cancels the run with exactly this reason.
        Assert.Equal("Steam login required", refused.Reason);

        File.Delete(Path.Combine(steam, "depots", "556450", ".login_required"));
        helper.Username = "anonymous";
        // Gives the aborted steamcmd a second to end before the next update is started.
        await Task.Delay(1000);
        Assert.Equal(TaskState.Finished, await helper.UpdateAndInstallApplication("The Forest").WaitForCompletionAsync(30000));
        Assert.True(File.Exists(Path.Combine(steam, "556450", "server.bin")));
    }

    [Theory]
    [InlineData(SteamCMDSettings.UpdateCheckMethod.ByBuildID, "8", "0", "event UpdateAvailable")]
    [InlineData(SteamCMDSettings.UpdateCheckMethod.ByBuildID, "7", "0", "event UpdateNotAvailable")]
    [InlineData(SteamCMDSettings.UpdateCheckMethod.ByTimestamp, "7", "2000000000", "event UpdateAvailable")]
    [InlineData(SteamCMDSettings.UpdateCheckMethod.ByTimestamp, "7", "1000", "event UpdateNotAvailable")]
    [InlineData(SteamCMDSettings.UpdateCheckMethod.ByBuildID, "0", "0", "")]
    public async Task UpdateCheckComparesTheManifestWithTheInfoApi(SteamCMDSettings.UpdateCheckMethod method, string buildId, string timeUpdated, string expected)
    {
        await StartAsync(556450);
        Depot("556450", "7");
        // The install comes first so that the manifest holds build 7 for the comparison.
        Assert.Equal(TaskState.Finished, await helper.UpdateAndInstallApplication("The Forest").WaitForCompletionAsync(30000));

        using var api = new HttpListener();
        // A random local port; the listener answers one request only, so CheckForUpdates may query
        // it just once.
        string url = $"http://127.0.0.1:{Random.Shared.Next(20000, 32000)}/v1/info/";
        api.Prefixes.Add(url);
        api.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await api.GetContextAsync();
            var body = $"{{\"status\":\"success\",\"data\":{{\"556450\":{{\"depots\":{{\"branches\":{{\"public\":{{\"buildid\":\"{buildId}\",\"timeupdated\":\"{timeUpdated}\"}}}}}}}}}}}}";
            // The helper must append the app id to the configured info URL.
            Assert.EndsWith("/v1/info/556450", ctx.Request.Url!.AbsolutePath);
            await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
            ctx.Response.Close();
        });
        settings.SteamUpdateSettings.SteamCMDInfoAPI = url;
        settings.SteamUpdateSettings.UpdateCheckMethod = method;

        await host.CallAsync("CheckForUpdates", new JObject());

        // Takes the first "event Update..." word from the log; Match returns an empty value when
        // there is none.
        Assert.Equal(expected, System.Text.RegularExpressions.Regex.Match(output.ToString(), "event Update\\w*").Value);
    }

    [Fact]
    public async Task QueryServerAnswersInfoAndPlayersOverLoopback()
    {
        int port = Random.Shared.Next(20000, 32000);
        using var server = new SteamQueryServer(IPAddress.Loopback, port);
        // The query server binds on loopback and must report that it started.
        Assert.True(await server.InitAsync());

        var info = await SteamQueryClient.GetServerInfo("127.0.0.1", port);
        var players = await SteamQueryClient.GetServerPlayers("127.0.0.1", port);

        Assert.StartsWith("AMP Sleep Mode", info.ServerName);
        Assert.Equal(SteamServerType.Dedicated, info.ServerType);
        Assert.Equal(0, players.NumberOfPlayers);

        int failedReceives = 0;
        // FirstChanceException sees every exception thrown in the process, so this counts the
        // ObjectDisposedExceptions raised while the disposed server's receive stops, over one
        // second, and allows at most 100.
        EventHandler<System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs> count = (_, e) => { if (e.Exception is ObjectDisposedException) Interlocked.Increment(ref failedReceives); };
        AppDomain.CurrentDomain.FirstChanceException += count;
        server.Dispose();
        await Task.Delay(1000);
        AppDomain.CurrentDomain.FirstChanceException -= count;
        Assert.InRange(failedReceives, 0, 100);
    }
}
