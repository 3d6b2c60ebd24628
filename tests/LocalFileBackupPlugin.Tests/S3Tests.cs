/*
 * Starts a local s3rver process on a random loopback port with one bucket already made, points the
 * plugin's cloud settings at it, and checks a full round trip. A backup is uploaded and its local
 * copy deleted. The list is then reloaded to show the backup as remote only, and the backup is
 * downloaded byte for byte, deleted remotely and uploaded again. The constructor and Dispose wrap
 * each test, so every test gets its own server process and data directory.
 */
using System.Diagnostics;
using ModuleShared;

namespace LocalFileBackupPlugin.Tests;

/// <summary>
/// Transfers against the npm package s3rver on loopback (installed into s3rver/ by the build).
/// </summary>
public sealed class S3Tests : BackupRun
{
    private readonly int port = Random.Shared.Next(20000, 32000);
    private readonly Process s3rver;
    private readonly string data = Directory.CreateTempSubdirectory("s3").FullName;

    public S3Tests()
    {
        s3rver = Process.Start(new ProcessStartInfo(Path.Combine(Repository(), "tests", "LocalFileBackupPlugin.Tests", "s3rver", "node_modules", ".bin", "s3rver"),
            ["-d", data, "-a", "127.0.0.1", "-p", port.ToString(), "-s", "--configure-bucket", "ampbackups"]) { RedirectStandardOutput = true })!;
        // Blocks until the server writes its first line of output, so no request is sent before it
        // is up.
        s3rver.StandardOutput.ReadLine();
    }

    public override void Dispose()
    {
        base.Dispose();
        // Kill(true) also ends any child processes that the launched command started.
        s3rver.Kill(true);
    }

    /// <summary>
    /// Path-style addressing with the loopback service URL sends the plugin to the local server
    /// instead of a hosted S3 endpoint.
    /// </summary>
    private string Settings => $"{{\"Cloud\":{{\"UseS3Storage\":true,\"S3ForcePathStyle\":true,\"S3ServiceURL\":\"http://127.0.0.1:{port}\",\"S3AccessKey\":\"S3RVER\",\"S3SecretKey\":\"S3RVER\"}}}}";

    [Fact]
    public async Task BackupsGoToS3AndComeBackAfterTheLocalCopyIsGone()
    {
        await LoadAsync(Settings);
        var backup = await BackupAsync("Cloud", more: new { S3 = true });
        // The bytes are read now, while the local copy still exists, so the download can be
        // compared with them later.
        var zip = File.ReadAllBytes(Archive(backup));
        Assert.True((bool)backup["StoredRemotely"]!);
        Assert.True((await CallAsync("DeleteLocalBackup", new { BackupId = backup["Id"] })).Status);

        // Loading again makes the listing below come from a fresh load rather than from the state
        // left by the first one.
        await LoadAsync(Settings);
        var listed = (Newtonsoft.Json.Linq.JObject)Assert.Single(Backups());
        Assert.Equal((false, true), ((bool)listed["StoredLocally"]!, (bool)listed["StoredRemotely"]!));
        var download = Assert.IsAssignableFrom<RunningTask>(await host.CallAsync("DownloadFromS3", Newtonsoft.Json.Linq.JObject.FromObject(new { BackupId = backup["Id"] })));
        Assert.Equal(TaskState.Finished, await download.WaitForCompletionAsync(30000));
        Assert.Equal(zip, File.ReadAllBytes(Archive(backup)));

        Assert.True((await CallAsync("DeleteFromS3", new { BackupId = backup["Id"] })).Status);
        // Counts the object files that s3rver keeps in the bucket's folder; none may remain after
        // the remote delete.
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "ampbackups"), "*_S3rver_object"));
        var upload = Assert.IsAssignableFrom<RunningTask>(await host.CallAsync("UploadToS3", Newtonsoft.Json.Linq.JObject.FromObject(new { BackupId = backup["Id"] })));
        Assert.Equal(TaskState.Finished, await upload.WaitForCompletionAsync(30000));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(data, "ampbackups"), "*_S3rver_object").Length);
    }
}
