/*
 * Runs LocalFileBackupPlugin inside the example Host beside FiveMModule and RCONPlugin and drives
 * it only through host method calls and the host's printed output. BackupRun builds the game
 * directory on the first load from the repository's stubs/fivem plus a few marked files, and
 * writes the module config. Calling LoadAsync again starts a new host on the same directory with
 * new plug-in settings; that is how the tests show the backup list persists and change retention
 * limits mid-test. Archives land as zip files named with the backup id in the instance's Backups
 * folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace LocalFileBackupPlugin.Tests;

/// <summary>
/// The plug-in in the example host beside FiveMModule (with the FXServer stand-in from stubs/fivem),
/// backing up the module's base directory into the instance's Backups folder.
/// </summary>
public abstract class BackupRun : IDisposable
{
    /// <summary>
    /// Shared by every host started in a test, so assertions also see events from hosts started by
    /// earlier loads.
    /// </summary>
    protected readonly SharedLog output = new();
    protected readonly string instance = Directory.CreateTempSubdirectory("backup").FullName;
    protected string Game => Path.Combine(instance, "fivem");
    /// <summary>
    /// Each LoadAsync assigns a new host; Dispose kills the application of whichever host was
    /// assigned last.
    /// </summary>
    protected Host host;

    public virtual void Dispose()
    {
        // Any exception from Kill, such as no process running, is swallowed so cleanup never fails
        // a test.
        try { host?.App.Kill(); } catch { }
    }

    internal static string Repository()
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "fivem"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    protected async Task LoadAsync(string settings = "{}")
    {
        // The game directory is built only on the first load, so later loads reuse the same files,
        // config and earlier backups.
        if (!Directory.Exists(Game))
        {
            Directory.CreateDirectory(Path.Combine(Game, "server-data", "logs"));
            // cp -a with source/. copies the stub's contents, hidden files included, straight into
            // Game rather than into a fivem folder inside it.
            Process.Start("cp", ["-a", Path.Combine(Repository(), "stubs", "fivem") + "/.", Game]).WaitForExit();
            File.WriteAllText(Path.Combine(Game, "server-data", "world.dat"), "world 1");
            File.WriteAllText(Path.Combine(Game, "server-data", "logs", "server.log"), "log");
            File.WriteAllText(Path.Combine(Game, "server-data", "cache.tmp"), "tmp");
            // .autoExclude lists logs and *.tmp, which the first test expects to be left out of
            // the archive.
            File.WriteAllLines(Path.Combine(Game, "server-data", ".autoExclude"), ["logs", "*.tmp"]);
            File.WriteAllText(Path.Combine(instance, "FiveMModule.FiveMConfig.json"),
                $"{{\"ServerSettings\":{{\"BaseDirectory\":\"{Game}/\",\"IPBinding\":\"127.0.0.1\",\"Port\":{Random.Shared.Next(20000, 32000)},\"LicenseKey\":\"any-key\"}}}}");
        }
        // Rewritten on every load so each new host can get different limits; {} leaves every
        // setting at its default.
        File.WriteAllText(Path.Combine(instance, "LocalFileBackupPlugin.Settings.json"), settings);
        host = new Host(instance, output.Writer);
        await host.LoadAsync("FiveMModule", "RCONPlugin", "LocalFileBackupPlugin");
    }

    /// <summary>
    /// Casts the host's result to ActionResult; tests that expect a task then check with
    /// IsAssignableFrom that it is a RunningTask.
    /// </summary>
    protected async Task<ActionResult> CallAsync(string method, object args) => (ActionResult)(await host.CallAsync(method, JObject.FromObject(args)))!;

    protected async Task<JObject> BackupAsync(string title, bool sticky = false, object? more = null)
    {
        var args = JObject.FromObject(new { Title = title, Description = "", Sticky = sticky });
        // Extra fields, such as BackupWhileRunning or DirtyOnly, are merged into the same argument
        // object.
        if (more != null) args.Merge(JObject.FromObject(more));
        var task = Assert.IsAssignableFrom<RunningTask>(await host.CallAsync("TakeBackup", args));
        Assert.Equal(TaskState.Finished, await task.WaitForCompletionAsync(30000));
        // The backup is found by title in a fresh list, so titles must be unique within a test;
        // First throws if none matches.
        return (JObject)Backups().First(b => (string)b["Name"]! == title);
    }

    protected JArray Backups() => JArray.FromObject(host.CallAsync("GetBackups", new JObject()).Result!);

    /// <summary>
    /// Matches a zip ending in the id as 32 hex digits without dashes (format N); Single fails
    /// unless exactly one file matches.
    /// </summary>
    protected string Archive(JObject backup) => Directory.GetFiles(Path.Combine(instance, "Backups"), $"*{Guid.Parse((string)backup["Id"]!):N}.zip").Single();
}

public sealed class BackupTests : BackupRun
{
    [Fact]
    public async Task TakeBackupArchivesTheBaseDirectoryLessExclusionsAndTheListSurvivesARestart()
    {
        await LoadAsync();

        var backup = await BackupAsync("First");

        using (var zip = ZipFile.OpenRead(Archive(backup)))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("server-data/world.dat", names);
            // The logs folder and cache.tmp are left out because of .autoExclude.
            Assert.DoesNotContain(names, n => n.Contains("logs/") || n.EndsWith(".tmp"));
        }
        // A backup taken through a direct call is recorded as taken by SYSTEM and stored locally.
        Assert.Equal(("FiveMModule", "SYSTEM", true), ((string)backup["ModuleName"]!, (string)backup["TakenBy"]!, (bool)backup["StoredLocally"]!));
        Assert.Matches("^[0-9a-f]{40}$", (string)backup["HashSHA1"]!);
        Assert.Contains("event BackupStarting", output.ToString());
        Assert.Contains("event TakeBackupComplete", output.ToString());
        // With default settings the plug-in reports that a backup will not stop the server.
        Assert.False((bool)(await host.CallAsync("BackupWillStopServer", new JObject()))!);

        await LoadAsync();
        // The second host reads the saved list and finds exactly the one backup under the same id.
        Assert.Equal((string)backup["Id"]!, (string)Assert.Single(Backups())["Id"]!);
    }

    [Fact]
    public async Task ABackupThatMayNotRunLiveStopsTheServerAndStartsItAgain()
    {
        await LoadAsync();
        await host.CallAsync("Start", new JObject());
        await host.App.WaitForStateAsync(ApplicationState.Ready).WaitAsync(TimeSpan.FromSeconds(20));
        // Let the stand-in's start-up lines (a player joining) pass before the stop goes over RCON.
        await Task.Delay(2000);

        // BackupWhileRunning false makes this backup stop the running server; the log must show a
        // Stopped state, and the app must be Ready again within 20 s (200 × 100 ms).
        await BackupAsync("Offline", more: new { BackupWhileRunning = false });

        Assert.True(output.ToString().Contains("\"NextState\":\"Stopped\""), output.ToString());
        for (int i = 0; i < 200 && host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.True(host.App.State == ApplicationState.Ready, output.ToString());
    }

    [Fact]
    public async Task RestorePutsTheFilesBackAndCanEmptyTheDirectoryFirst()
    {
        await LoadAsync();
        var backup = await BackupAsync("First");
        File.WriteAllText(Path.Combine(Game, "server-data", "world.dat"), "world 2");
        File.WriteAllText(Path.Combine(Game, "server-data", "new.dat"), "new");

        // DeleteExistingData empties the base directory before extracting, so new.dat is gone
        // while world.dat returns to "world 1"; the Backups folder outside Game survives.
        var task = Assert.IsAssignableFrom<RunningTask>(await CallAsync("RestoreBackup", new { BackupId = backup["Id"], DeleteExistingData = true }));

        Assert.Equal(TaskState.Finished, await task.WaitForCompletionAsync(30000));
        Assert.Equal("world 1", File.ReadAllText(Path.Combine(Game, "server-data", "world.dat")));
        Assert.False(File.Exists(Path.Combine(Game, "server-data", "new.dat")));
        Assert.Contains("event RestoreBackupComplete", output.ToString());
        Assert.True(Directory.Exists(Path.Combine(instance, "Backups")));
    }

    [Fact]
    public async Task UnknownIdsBadIdsAndMissingArchivesAreRefused()
    {
        await LoadAsync();
        var backup = await BackupAsync("First");
        // With the zip deleted the backup stays listed but has no archive, so restoring it fails.
        File.Delete(Archive(backup));

        // An unknown id gets this exact reason, a malformed id only a failed status.
        Assert.Equal("The supplied backup ID does not exist.", (await CallAsync("RestoreBackup", new { BackupId = Guid.NewGuid() })).Reason);
        Assert.False((await CallAsync("RestoreBackup", new { BackupId = "not-a-guid" })).Status);
        Assert.False((await CallAsync("RestoreBackup", new { BackupId = backup["Id"] })).Status);
        Assert.False((await CallAsync("DeleteLocalBackup", new { BackupId = Guid.NewGuid() })).Status);
    }

    [Fact]
    public async Task DeleteRemovesABackupAndStickyOnesSurviveRetention()
    {
        // With two slots and ReplaceOldest, the third backup pushes out Oldest, the oldest one not
        // sticky; Kept is sticky and stays, and the list comes newest first.
        await LoadAsync("{\"Limits\":{\"MaxBackupCount\":2,\"ReplacePolicy\":\"ReplaceOldest\"}}");
        var kept = await BackupAsync("Kept", sticky: true);
        var oldest = await BackupAsync("Oldest");
        var deleted = await BackupAsync("Deleted");

        var names = Backups().Select(b => (string)b["Name"]!).ToList();
        Assert.Equal(["Deleted", "Kept"], names);
        Assert.True((await CallAsync("DeleteLocalBackup", new { BackupId = deleted["Id"] })).Status);
        Assert.Equal("Kept", (string)Assert.Single(Backups())["Name"]!);
        // Deleting removes both the list entry and its zip, leaving one archive.
        Assert.Single(Directory.GetFiles(Path.Combine(instance, "Backups"), "*.zip"));

        Assert.True((await CallAsync("SetBackupSticky", new { BackupId = kept["Id"], Sticky = false })).Status);
        // Once Kept is no longer sticky, a single slot lets Newest replace it.
        await LoadAsync("{\"Limits\":{\"MaxBackupCount\":1,\"ReplacePolicy\":\"ReplaceOldest\"}}");
        await BackupAsync("Newest");
        Assert.Equal("Newest", (string)Assert.Single(Backups())["Name"]!);
    }

    [Fact]
    public async Task LimitsThatCannotBeMetFailTheBackupAndSayWhy()
    {
        // DoNothing with its one slot taken makes the second backup fail, raising a BackupFailed
        // event and message and writing no second zip.
        await LoadAsync("{\"Limits\":{\"MaxBackupCount\":1,\"ReplacePolicy\":\"DoNothing\"}}");
        await BackupAsync("First");

        var full = Assert.IsAssignableFrom<RunningTask>(await CallAsync("TakeBackup", new { Title = "Second", Description = "", Sticky = false }));
        Assert.Equal(TaskState.Failed, await full.WaitForCompletionAsync(30000));
        Assert.Contains("limits have been reached", full.Reason);
        Assert.Contains("event BackupFailed", output.ToString());
        Assert.Contains("message: BackupFailed", output.ToString());
        Assert.Single(Directory.GetFiles(Path.Combine(instance, "Backups"), "*.zip"));

        // DirtyOnly returns at once with a reason saying the backup was skipped.
        Assert.Contains("skipped", (await CallAsync("TakeBackup", new { Title = "Clean", Description = "", Sticky = false, DirtyOnly = true })).Reason);
        // A request with S3 set is refused.
        Assert.False((await CallAsync("TakeBackup", new { Title = "Cloud", Description = "", Sticky = false, S3 = true })).Status);

        // A size limit of 0 MB fails even this small backup, with a reason naming the individual
        // limit.
        await LoadAsync("{\"Limits\":{\"MaxIndividualSizeMB\":0}}");
        var large = Assert.IsAssignableFrom<RunningTask>(await CallAsync("TakeBackup", new { Title = "Large", Description = "", Sticky = false }));
        Assert.Equal(TaskState.Failed, await large.WaitForCompletionAsync(30000));
        Assert.Contains("individual backup limit", large.Reason);
    }
}
