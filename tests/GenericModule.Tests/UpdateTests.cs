/*
 * Tests the update pipeline of the generic module: each test lists UpdateSources stages in the
 * config, calls Update and checks the files the stages left under the root. The inputs are built
 * with shell commands (archives and a git repository) and served by a local HttpListener.
 * RecordingUpdateProvider is registered as the IUpdateProvider feature before the plugins load,
 * and it captures the server name the DelegateToPlugin stage passes it. The first test also covers
 * config files written from MetaConfigs after the update, the auto-exclude list, and OneShot
 * stages that run only once.
 */
using System.Diagnostics;
using System.Net;
using ModuleShared;
using Newtonsoft.Json.Linq;
using Unity;

namespace GenericModule.Tests;

public class GenericUpdateTests : GenericRun
{
    private sealed class RecordingUpdateProvider : IUpdateProvider
    {
        /// <summary>
        /// Set when Update is called, so a null value means the plugin stage never reached this
        /// provider.
        /// </summary>
        public string? ServerName;
        public ActionResult Update(IDictionary<string, string> backing, SettingStore settings)
        {
            // The backing dictionary holds setting values keyed by their full field name; the
            // indexer throws if that setting is absent.
            ServerName = backing["GenericModule.App.ServerName"];
            return ActionResult.Success;
        }
    }

    /// <summary>
    /// Runs the command through sh in the given folder and waits for it; the exit code is not
    /// checked.
    /// </summary>
    private static void Sh(string command, string dir) => Process.Start(new ProcessStartInfo("sh", ["-c", command]) { WorkingDirectory = dir })!.WaitForExit();

    [Fact]
    public async Task UpdateRunsTheStagesInOrderThenWritesTheConfigFilesAndExclusions()
    {
        var files = Directory.CreateTempSubdirectory("served").FullName;
        File.WriteAllText(Path.Combine(files, "game.dat"), "game data");
        // Makes a gzip tarball and a plain tar of game.dat, plus a repository with one commit
        // containing mod.txt.
        Sh("tar czf served.tar.gz game.dat && tar cf plain.tar game.dat && mkdir repo && cd repo && git init -q && echo mod > mod.txt && git add . && git -c user.email=t@t -c user.name=t commit -qm mod", files);
        int port = Random.Shared.Next(20000, 32000);
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Counts fetches of served.tar.gz; Interlocked is used because the handler runs on a pool
        // thread while the test reads the value.
        int downloads = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await http.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                if (path == "/served.tar.gz") Interlocked.Increment(ref downloads);
                // releases.json returns JSON whose latest.url points back here; every other path,
                // that URL included, gets served.tar.gz.
                await context.Response.OutputStream.WriteAsync(path == "/releases.json"
                    ? System.Text.Encoding.UTF8.GetBytes($"{{\"latest\":{{\"url\":\"http://127.0.0.1:{port}/latest.tar.gz\"}}}}")
                    : File.ReadAllBytes(Path.Combine(files, "served.tar.gz")));
                context.Response.Close();
            }
        });
        // Turns anonymous values into a stage object and sets its kind; Also lets that happen
        // inside the array initialiser.
        object Stage(string kind, object values) => JObject.FromObject(values).Also(o => o["UpdateSource"] = kind);
        // Same trailing-slash form as {$FullRootDir}, so the asserts can append names to it.
        var root = Path.Combine(Instance, "generic") + "/";
        // The FetchURL stage is OneShot, which the second Update checks through the download
        // count. The vanilla.txt stage is skipped because Flavour is "modded". The copy of a
        // missing file is allowed to fail through SkipOnFailure. The JQ stage follows
        // $.latest.url, DelegateToPlugin calls the registered provider, and the final shutdown
        // leaves the app Stopped.
        await LoadAsync(new
        {
            SmartExcludeSupported = true,
            AppSettings = new Dictionary<string, string> { ["GenericModule.App.ServerName"] = "My Server", ["GenericModule.App.Flavour"] = "modded" },
            UpdateSources = new[]
            {
                Stage("FetchURL", new { UpdateSourceData = $"http://127.0.0.1:{port}/served.tar.gz", UnzipUpdateSource = true, OneShot = true }),
                Stage("CreateDirectory", new { UpdateSourceArgs = "{$FullRootDir}data" }),
                Stage("CreateFile", new { UpdateSourceArgs = "{$FullRootDir}data/motd.txt", UpdateSourceData = "Welcome to {GenericModule.App.ServerName}" }),
                Stage("CreateFile", new { UpdateSourceArgs = "{$FullRootDir}vanilla.txt", UpdateSourceData = "x", UpdateSourceConditionSetting = "GenericModule.App.Flavour", UpdateSourceConditionValue = "vanilla" }),
                Stage("CopyFilePath", new { UpdateSourceArgs = "{$FullRootDir}missing.txt", UpdateSourceData = "{$FullRootDir}copy.txt", SkipOnFailure = true }),
                Stage("ExtractArchive", new { UpdateSourceData = $"{files}/plain.tar", UpdateSourceTarget = "plain" }),
                Stage("SetExecutableFlag", new { UpdateSourceArgs = "server.py" }),
                Stage("CreateSymlink", new { UpdateSourceArgs = "data", UpdateSourceData = "current" }),
                Stage("Bash", new { UpdateSourceArgs = "echo bash ran > bash.txt" }),
                Stage("GitRepo", new { UpdateSourceData = $"{files}/repo", UpdateSourceTarget = "mods" }),
                Stage("FetchURLfromJQ", new { UpdateSourceData = $"http://127.0.0.1:{port}/releases.json", UpdateSourceArgs = "$.latest.url", UnzipUpdateSource = true, UpdateSourceTarget = "mods/latest" }),
                Stage("DelegateToPlugin", new { }),
                Stage("StartApplication", new { }),
                // The server is Ready before the wait begins, which must not leave the wait hanging.
                Stage("Pause", new { UpdateSourceArgs = "2" }),
                Stage("WaitForStartupComplete", new { }),
                Stage("RunConsoleCommand", new { UpdateSourceArgs = "say updated" }),
                Stage("ShutdownApplication", new { })
            }
        }, register: host => host.Container.Resolve<IFeatureManager>().RegisterFeature<IUpdateProvider>(provider));
        // MetaConfigs is written after the first load and read by the reload below. AutoMap files
        // get key=value lines, where the key is the setting's parameter name. Subsections map a
        // setting under an INI heading or a JSON object key.
        File.WriteAllText(Path.Combine(Instance, "GenericModule.MetaConfigs.json"), """
            [ { "ConfigFile": "server.properties", "AutoMap": true }, { "ConfigFile": "motd", "AutoMap": true },
              { "ConfigFile": "server.ini", "Subsections": [ { "Heading": "Server", "SettingMappings": { "Name": "GenericModule.App.ServerName" } } ] },
              { "ConfigFile": "server.json", "Subsections": [ { "Heading": "server", "SettingMappings": { "name": "GenericModule.App.ServerName" } } ] } ]
            """);
        // keepConfig keeps the stages written by the first load; the provider must be registered
        // again because this is a new Host.
        await LoadAsync(register: host => host.Container.Resolve<IFeatureManager>().RegisterFeature<IUpdateProvider>(provider), keepConfig: true);

        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;

        // The log is appended to the reason so a failed stage can be traced.
        Assert.True(TaskState.Finished == await update.WaitForCompletionAsync(60000), update.Reason + Output);
        // The config files are written just after the update task ends.
        for (int i = 0; i < 50 && !File.Exists(root + "server.json"); i++) await Task.Delay(100);
        // Unpacked from the downloaded tarball into the root.
        Assert.Equal("game data", File.ReadAllText(root + "game.dat"));
        Assert.Equal("Welcome to My Server", File.ReadAllText(root + "data/motd.txt"));
        Assert.False(File.Exists(root + "vanilla.txt"));
        Assert.Equal("game data", File.ReadAllText(root + "plain/game.dat"));
        // SetExecutableFlag sets the user execute bit on a path relative to the root.
        Assert.True(File.GetUnixFileMode(root + "server.py").HasFlag(UnixFileMode.UserExecute));
        // The symlink stores the relative target as given.
        Assert.Equal("data", new DirectoryInfo(root + "current").LinkTarget);
        Assert.Equal("bash ran", File.ReadAllText(root + "bash.txt").Trim());
        Assert.Equal("mod", File.ReadAllText(root + "mods/mod.txt").Trim());
        Assert.Equal("game data", File.ReadAllText(root + "mods/latest/game.dat"));
        Assert.Equal("My Server", provider.ServerName);
        Assert.Contains("console: [Server] updated", Output.ToString());
        Assert.Equal(ApplicationState.Stopped, Host.App.State);
        // The parameter name "name" from the manifest becomes the key in both AutoMap files.
        Assert.Equal("name=My Server", File.ReadAllText(root + "server.properties").Trim());
        Assert.Equal("name=My Server", File.ReadAllText(root + "motd").Trim());
        Assert.Equal("[Server]\nName=My Server", File.ReadAllText(root + "server.ini").Trim());
        Assert.Equal("My Server", (string)JObject.Parse(File.ReadAllText(root + "server.json"))["server"]!["name"]!);
        // With SmartExcludeSupported, the module writes an .autoExclude list that includes *.log.
        Assert.Contains("*.log", File.ReadAllLines(root + ".autoExclude"));

        var again = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;
        Assert.Equal(TaskState.Finished, await again.WaitForCompletionAsync(60000));
        // After two updates there was still only one download, so the OneShot stage was skipped
        // the second time.
        Assert.Equal(1, downloads);
    }

    /// <summary>
    /// Initialised per test instance, before either test body runs, so the same provider is
    /// registered in both loads of the first test.
    /// </summary>
    private readonly RecordingUpdateProvider provider = new();

    [Fact]
    public async Task FileStagesCopyUnpackMovePauseExtract7zRunProgramsAndSteamCMD()
    {
        var files = Directory.CreateTempSubdirectory("served").FullName;
        File.WriteAllText(Path.Combine(files, "pack.txt"), "packed");
        // Makes a zip and a 7z archive of the same file to feed the copy-and-unpack stage and the
        // extract stage.
        Sh("zip -q pack.zip pack.txt && 7z a -bd pack.7z pack.txt >/dev/null", files);
        var root = Path.Combine(Instance, "generic") + "/";
        // CopyFilePath with UnzipUpdateSource unpacks pack.txt into the root after copying, then
        // MoveFile renames the zip. Executable runs /bin/sh with the expanded arguments. SteamCMD
        // installs the given id into the forest folder.
        await LoadAsync(new
        {
            UpdateSources = new[]
            {
                JObject.FromObject(new { UpdateSource = "CopyFilePath", UpdateSourceArgs = $"{files}/pack.zip", UpdateSourceData = "{$FullRootDir}pack.zip", UnzipUpdateSource = true }),
                JObject.FromObject(new { UpdateSource = "MoveFile", UpdateSourceArgs = "{$FullRootDir}pack.zip", UpdateSourceData = "{$FullRootDir}moved.zip" }),
                JObject.FromObject(new { UpdateSource = "Pause", UpdateSourceArgs = "1" }),
                JObject.FromObject(new { UpdateSource = "ExtractArchive", UpdateSourceData = $"{files}/pack.7z", UpdateSourceTarget = "seven" }),
                JObject.FromObject(new { UpdateSource = "Executable", UpdateSourceData = "/bin/sh", UpdateSourceArgs = "-c \"echo ran > {$FullRootDir}exe.txt\"" }),
                JObject.FromObject(new { UpdateSource = "SteamCMD", UpdateSourceData = "556450", UpdateSourceTarget = "forest" })
            }
        });
        // Puts the steamcmd stub files into the root after loading and before Update, so the
        // SteamCMD stage finds them there.
        Sh($"cp -a {Stubs}/steamcmd/. {root}", root);

        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;

        Assert.True(TaskState.Finished == await update.WaitForCompletionAsync(30000), update.Reason);
        Assert.Equal("packed", File.ReadAllText(root + "pack.txt"));
        // The move must leave only the new name.
        Assert.True(File.Exists(root + "moved.zip") && !File.Exists(root + "pack.zip"));
        Assert.Equal("packed", File.ReadAllText(root + "seven/pack.txt"));
        Assert.Equal("ran", File.ReadAllText(root + "exe.txt").Trim());
        Assert.True(File.Exists(root + "forest/TheForestDedicatedServer"));
    }

    [Fact]
    public async Task AFailingStageStopsTheUpdate()
    {
        var root = Path.Combine(Instance, "generic") + "/";
        await LoadAsync(new
        {
            UpdateSources = new[]
            {
                JObject.FromObject(new { UpdateSource = "Bash", UpdateSourceArgs = "exit 3" }),
                JObject.FromObject(new { UpdateSource = "CreateFile", UpdateSourceArgs = "{$FullRootDir}after.txt", UpdateSourceData = "x" })
            }
        });

        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;

        Assert.Equal(TaskState.Failed, await update.WaitForCompletionAsync(30000));
        Assert.False(File.Exists(root + "after.txt"));
    }

    [Fact]
    public async Task ADownloadThatCannotBeUnpackedFailsTheUpdate()
    {
        int port = Random.Shared.Next(20000, 32000);
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Answers a single request with text that is not an archive.
        _ = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("not a zip"u8.ToArray());
            context.Response.Close();
        });
        var root = Path.Combine(Instance, "generic") + "/";
        await LoadAsync(new
        {
            UpdateSources = new[]
            {
                JObject.FromObject(new { UpdateSource = "FetchURL", UpdateSourceData = $"http://127.0.0.1:{port}/server.zip", UnzipUpdateSource = true }),
                JObject.FromObject(new { UpdateSource = "CreateFile", UpdateSourceArgs = "{$FullRootDir}after.txt", UpdateSourceData = "x" })
            }
        });

        var update = (RunningTask)(await Host.CallAsync("Update", new JObject()))!;

        Assert.Equal(TaskState.Failed, await update.WaitForCompletionAsync(30000));
        Assert.False(File.Exists(root + "after.txt"));
    }
}

internal static class JObjectExtensions
{
    /// <summary>
    /// Runs the action on the object and returns that same object, so a change can be made inside
    /// an expression.
    /// </summary>
    public static JObject Also(this JObject o, Action<JObject> action)
    {
        action(o);
        return o;
    }
}
