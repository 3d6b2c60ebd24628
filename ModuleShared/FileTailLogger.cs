using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ModuleShared;

/// <summary>
/// Monitors a file for new lines and raises <see cref="LineOutput"/> for each one.
///
/// Two monitoring methods: <see cref="MonitorMethod.Polling"/> reads the file every
/// <see cref="Interval"/> milliseconds; <see cref="MonitorMethod.FileSystemWatcher"/>
/// waits for OS change notifications.
///
/// The target may be an exact file path or a filename pattern (wildcards <c>*</c> and
/// <c>?</c> supported). In both cases the logger binds to the most recently modified
/// match, and re-binds whenever a newer match appears for a pattern target.
///
/// Rotation is detected by identity (a change of underlying file handle, or a shrink of
/// the file since the last read), so an app replacing its own log file is followed even
/// when a same-sized event is missed by the watcher.
/// </summary>
public sealed class FileTailLogger : IDisposable
{
    public event EventHandler<EventArgs<string>> LineOutput;

    public int Interval { get; set; }

    /// <summary>
    /// How often (in milliseconds) pattern targets are re-resolved to discover files that
    /// appeared or were rotated in. Has no effect for exact file targets.
    /// </summary>
    public int RetargetInterval { get; set; }

    private MonitorMethod monitorMethod;
    private bool isRunning;
    private FileStream? fileStream;
    // The file tailed before the current one, kept open with its read position.
    private FileStream? previousStream;
    private long previousPosition;
    private FileSystemWatcher? fileWatcher;
    private long lastPosition;
    private readonly string fullPath;
    private CancellationTokenSource? cancellationTokenSource;
    private Task? pollingTask;
    private readonly object sync;

    // The file currently being tailed; null when nothing is bound.
    private string? currentFile;

    // Set on the observer's own thread while raising LineOutput, so a consumer that
    // calls Stop() from inside the event does not block on its own logger task.
    [ThreadStatic]
    private static FileTailLogger? raisingOnThisThread;

    public FileTailLogger(string filename, MonitorMethod monitorMethod)
    {
        this.monitorMethod = monitorMethod;
        Interval = 100;
        RetargetInterval = 1000;
        fullPath = Path.GetFullPath(filename);
        sync = new object();
    }

    private string TargetDirectory => Path.GetDirectoryName(fullPath)!;
    private string TargetPattern => Path.GetFileName(fullPath);

    /// <summary>
    /// True when the target is a filename pattern (contains * or ?) rather than an exact
    /// file path.
    /// </summary>
    public bool IsPattern => TargetPattern.Contains('*') || TargetPattern.Contains('?');

    /// <summary>
    /// The full path of the file currently being tailed, or null when nothing is bound.
    /// </summary>
    public string? CurrentFile
    {
        get
        {
            lock (sync)
                return currentFile;
        }
    }

    public void Start()
    {
        if (isRunning)
            throw new InvalidOperationException("FileTailLogger is already running.");

        isRunning = true;

        // An exact target that does not exist yet is created empty, so the watcher and
        // the polling loop are already in place when the application creates the file.
        if (!IsPattern && !File.Exists(fullPath))
            File.WriteAllTextAsync(fullPath, string.Empty).GetAwaiter().GetResult();

        // Bind before subscribing the watcher, so the first lines are neither lost nor
        // read twice.
        List<string> initial;
        lock (sync)
        {
            // The first read starts at offset 0, so existing content of the bound file is raised
            // as initial lines.
            SwitchTo(ResolveTarget());
            initial = ReadNewLines();
        }
        Raise(initial);

        // The watcher is a hint; when it cannot become available (a pattern whose
        // directory does not exist yet) the polling loop still does the job.
        TryCreateWatcher();

        cancellationTokenSource = new CancellationTokenSource();
        pollingTask = Task.Run(() => MonitorLoop(cancellationTokenSource.Token), cancellationTokenSource.Token);
    }

    public void Stop()
    {
        if (!isRunning)
            return;

        // Stop raising first, so no thread can consume the file handle while it is
        // released below.
        isRunning = false;
        var watcher = fileWatcher;
        if (watcher != null)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Changed -= FileChanged;
            watcher.Created -= FileCreated;
            watcher.Renamed -= FileRenamed;
            watcher.Dispose();
        }
        fileWatcher = null;

        var cts = cancellationTokenSource;
        cts?.Cancel();

        // A consumer that stops this logger from inside LineOutput must not wait on its own task.
        if (!ReferenceEquals(raisingOnThisThread, this))
        {
            try
            {
                pollingTask?.Wait();
            }
            catch (OperationCanceledException) { }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException)) { }
            cts?.Dispose();
        }
        cancellationTokenSource = null;
        pollingTask = null;

        lock (sync)
        {
            fileStream?.Dispose();
            fileStream = null;
            previousStream?.Dispose();
            previousStream = null;
            currentFile = null;
        }
    }

    private void TryCreateWatcher()
    {
        // Both monitor methods create a watcher; for Polling it adds prompt notifications on top
        // of the timed loop.
        if (monitorMethod != MonitorMethod.FileSystemWatcher && monitorMethod != MonitorMethod.Polling)
            return;
        if (fileWatcher != null || !Directory.Exists(TargetDirectory))
            return;
        try
        {
            fileWatcher = new FileSystemWatcher(TargetDirectory, TargetPattern)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            fileWatcher.Changed += FileChanged;
            // A file that did not exist when the watcher was created is announced by
            // FileSystemWatcher as Created, and renamed into a rotated name as Renamed.
            fileWatcher.Created += FileCreated;
            fileWatcher.Renamed += FileRenamed;
        }
        catch
        {
            // The directory vanished between the check and the watcher creation. The
            // polling loop still covers the target.
            fileWatcher = null;
        }
    }

    /// <summary>
    /// Watcher events arrive on thread-pool threads, so reading is done under sync to keep the
    /// stream position consistent with the polling loop.
    /// </summary>
    private void FileChanged(object sender, FileSystemEventArgs e)
    {
        List<string> lines;
        lock (sync)
            lines = ReadNewLines();
        Raise(lines);
    }

    private void FileCreated(object sender, FileSystemEventArgs e) =>
        Retarget();

    private void FileRenamed(object sender, RenamedEventArgs e) =>
        Retarget();

    private async Task MonitorLoop(CancellationToken cancellationToken)
    {
        int sinceRetarget = 0;
        while (isRunning && !cancellationToken.IsCancellationRequested)
        {
            List<string> lines;
            lock (sync)
                lines = ReadNewLines();
            Raise(lines);

            // Counts elapsed time by summing Interval, so with the defaults 100 and 1000 a
            // retarget runs about every tenth iteration.
            sinceRetarget += Interval;
            if (sinceRetarget >= RetargetInterval)
            {
                sinceRetarget = 0;
                Retarget();
                // The target directory may have appeared since Start().
                if (fileWatcher == null && isRunning)
                    TryCreateWatcher();
            }

            await Task.Delay(Interval, cancellationToken);
        }
        // Throws on cancellation so Stop() sees the task end as cancelled; the cancelled
        // Task.Delay above already does this in most cases.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Re-resolves the target and switches binding when a different, or a replaced, file
    /// should be tailed. New lines of the abandoned file that appeared since the last
    /// read are still delivered before switching.
    /// </summary>
    private void Retarget()
    {
        var retargetLines = new List<string>();
        lock (sync)
        {
            if (!isRunning)
                return;
            var candidate = ResolveTarget();
            // Same path and same underlying file means nothing to switch; a replaced file at the
            // same path still forces a reopen.
            if (candidate == currentFile && !IsReplaced(candidate))
                return;
            // The abandoned file is drained first so lines written just before rotation are not
            // lost.
            retargetLines.AddRange(ReadNewLines());
            SwitchTo(candidate);
            retargetLines.AddRange(ReadNewLines());
        }
        Raise(retargetLines);
    }

    /// <summary>
    /// Resolves the target to an existing file path, or null when there is none. For a
    /// pattern target the most recently modified match wins.
    /// </summary>
    private string? ResolveTarget()
    {
        try
        {
            if (!IsPattern)
                return File.Exists(fullPath) ? fullPath : null;
            if (!Directory.Exists(TargetDirectory))
                return null;
            // Ties in modification time are broken by descending ordinal name, so the choice is
            // stable between calls.
            return new DirectoryInfo(TargetDirectory)
                .EnumerateFiles(TargetPattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Select(f => f.FullName)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the current stream as the previous one and opens the target from its start to
    /// collect the next read, or from where it stopped when the target is the previous file
    /// (two matches alternating as newest). A null path just releases the stream.
    /// </summary>
    private void SwitchTo(string? path)
    {
        var abandoned = fileStream;
        var abandonedPosition = lastPosition;
        fileStream = null;
        lastPosition = 0L;
        currentFile = path;
        try
        {
            // Sharing ReadWrite and Delete lets the writer keep appending and rotate or delete the
            // file while it stays open here.
            if (path != null)
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch
        {
            fileStream = null;
            currentFile = null;
        }
        if (fileStream != null && previousStream != null && IsSameFile(previousStream.SafeFileHandle, fileStream.SafeFileHandle))
            lastPosition = previousPosition;
        previousStream?.Dispose();
        previousStream = abandoned;
        previousPosition = abandonedPosition;
    }

    /// <summary>
    /// True when the bound file is no longer the file at its path: a different file
    /// replaced it (rotation by rename or delete followed by creation). An open stream
    /// keeps its file alive, so path match plus an unchanged handle means nothing
    /// changed underneath.
    /// </summary>
    private bool IsReplaced(string? path)
    {
        if (fileStream == null || path == null)
            return false;
        try
        {
            using var onPath = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reading the replacement can be denied briefly after creation; that case is reported
            // as replaced so the next retarget retries.
            return !IsSameFile(fileStream.SafeFileHandle, onPath.SafeFileHandle);
        }
        catch (UnauthorizedAccessException)
        {
            // The new file was created but its owner has not granted read access yet.
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSameFile(SafeFileHandle a, SafeFileHandle b)
    {
        if (OperatingSystem.IsWindows())
        {
            // If either handle cannot be queried, the files are treated as the same, so no switch
            // happens on doubt.
            if (!NativeMethods.GetFileInformationByHandle(a, out var infoA) ||
                !NativeMethods.GetFileInformationByHandle(b, out var infoB))
                return true;
            return infoA.VolumeSerialNumber == infoB.VolumeSerialNumber &&
                   infoA.FileIndexHigh == infoB.FileIndexHigh &&
                   infoA.FileIndexLow == infoB.FileIndexLow;
        }
        // On Unix the kernel exposes the path an open descriptor currently refers to,
        // so two different inodes can never resolve to the same name.
        var targetA = DescriptorTarget(a);
        var targetB = DescriptorTarget(b);
        // A target that cannot be read counts as the same file, matching the Windows fallback.
        return targetA == null || targetB == null || targetA == targetB;
    }

    private static string? DescriptorTarget(SafeFileHandle handle)
    {
        try
        {
            return new FileInfo($"/proc/self/fd/{handle.DangerousGetHandle()}").LinkTarget;
        }
        catch
        {
            return null;
        }
    }

    private List<string> ReadNewLines()
    {
        var lines = new List<string>();
        if (fileStream == null)
            return lines;
        byte[] buffer;
        try
        {
            // A shrunk file was truncated in place; its writer restarted from the top.
            if (fileStream.Length < lastPosition)
                lastPosition = 0L;
            fileStream.Seek(lastPosition, SeekOrigin.Begin);
            buffer = new byte[fileStream.Length - lastPosition];
            fileStream.ReadExactly(buffer);
        }
        catch
        {
            // Includes Stop() releasing the stream between the null check above and the read.
            return lines;
        }
        // Only whole lines are read: a final line without its newline (and any character split
        // with it) stays in the file until the writer ends it, and is raised then as one line.
        int complete = Array.LastIndexOf(buffer, (byte)'\n') + 1;
        // The encoding is re-detected from a byte order mark only when the read starts at it.
        using var reader = new StreamReader(new MemoryStream(buffer, 0, complete), Encoding.Default, detectEncodingFromByteOrderMarks: true);
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        lastPosition += complete;
        return lines;
    }

    private void Raise(List<string> lines)
    {
        if (lines.Count == 0)
            return;
        // The previous value is restored so nested raising from several loggers on one thread
        // keeps its marker.
        var previous = raisingOnThisThread;
        raisingOnThisThread = this;
        try
        {
            foreach (var line in lines)
            {
                // A handler that throws loses only its line: polling goes on, and Stop() still
                // releases the file.
                try
                {
                    LineOutput?.Invoke(this, new EventArgs<string>(line));
                }
                catch { }
            }
        }
        finally
        {
            raisingOnThisThread = previous;
        }
    }

    public void Dispose()
    {
        Stop();
        isRunning = false;
        fileWatcher?.Dispose();
        fileStream?.Dispose();
        previousStream?.Dispose();
        // Do not dispose from inside the observer callback, for the same reason the
        // logger task wait in Stop() is skipped there.
        if (!ReferenceEquals(raisingOnThisThread, this))
            cancellationTokenSource?.Dispose();
    }
}
