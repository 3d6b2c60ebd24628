/*
 * Bundles process-spawning, archive, download and formatting helpers that share one logger and one
 * PATH lookup. Executables are found by splitting PATH and taking the first directory that holds
 * the named file. The RunUtility, RunUtilityAsync, GetUtilityOutput and background variants then
 * build a ProcessStartInfo, redirect and drain output when asked, and tie process kills to
 * cancellation tokens, task state or timeouts. Zip extraction streams each entry to disk behind a
 * destination-containment check and, on Linux, can mark executables with chmod through the same
 * process helpers. Downloads stream to a random temp file before moving it into place, and zip
 * creation streams files through an optional SHA-1 hashing layer while reporting throttled
 * progress to a RunningTask.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ModuleShared;

public static class Utilities
{
    /// <summary>
    /// Member names are lowercased with ToString().ToLower() and looked up on PATH, so each name
    /// must match the executable's file name exactly; e.g. UnixUtils.chmod resolves to the first
    /// 'chmod' found in a PATH directory.
    /// </summary>
    public enum UnixUtils {
        bash,
        sh,
        unzip,
        tar,
        git,
        chmod,
        chown,
        chgrp,
        kill,
        su,
        ping,
        rm,
        tmux,
        screen,
        ln,
        file
    }

    /// <summary>
    /// Turns a params list into a sequence; the array the call builds is returned as is.
    /// </summary>
    public static IEnumerable<T> EnumerableFrom<T>(params T[] items) => items;

    /// <summary>
    /// Returns the very instance it is given; only the static type changes to IEnumerable&lt;T&gt;.
    /// </summary>
    public static IEnumerable<T> EnumerableFrom<T>(this IEnumerable<T> items) => items;
    
    /// <summary>
    /// Shared sink for every log call in this class; it starts as NullLogger.Default, so messages
    /// are dropped until SetDefaultLogger installs another logger.
    /// </summary>
    public static ILogger DefaultLogger { get; private set; } = NullLogger.Default;
    /// <summary>
    /// Returns null instead of throwing when either part is null or Path.Combine rejects them;
    /// GetEnvPathContaining relies on this to map PATH entries without a try block of its own.
    /// </summary>
    public static string? CombinePathsWithoutFailure(string? p1, string? p2)
    {
        if (p1 is null || p2 is null) {
            return null;
        }
        try {
            return Path.Combine(p1, p2);
        } catch {
            return null;
        }
    }
    
    public static void SetDefaultLogger(ILogger logger) => DefaultLogger = logger;
    
    /// <summary>
    /// Scans PATH in order and returns the first directory plus Filename that exists as a file, or
    /// null when none does. Entries holding invalid path characters are dropped before combining,
    /// and the split removes empty entries, so 'a::b' on Linux yields only 'a' and 'b'. Example:
    /// with PATH '/usr/local/bin:/usr/bin' and Filename 'tar', the result is '/usr/bin/tar' when
    /// only the second directory holds it.
    /// </summary>
    public static string? GetEnvPathContaining(string Filename)
    {   
        var pathVariable = Environment.GetEnvironmentVariable("PATH")!;
        return pathVariable.Split(Path.PathSeparator.ToString(), StringSplitOptions.RemoveEmptyEntries)!
            .Where(p => !Array.Exists(Path.GetInvalidPathChars(), p.Contains))
            .Select(p => CombinePathsWithoutFailure(p, Filename)!)
            .FirstOrDefault(File.Exists);
    }
    
    /// <summary>
    /// Appends '.exe' only on Windows, so 'git' is searched as 'git.exe' there and as 'git'
    /// elsewhere.
    /// </summary>
    public static string? GetEnvPathExecutable(string Name) => GetEnvPathContaining(OperatingSystem.IsWindows() ? Name + ".exe" : Name);
    
    /// <summary>
    /// Try-pattern wrapper: FullPath is null exactly when false is returned.
    /// </summary>
    public static bool TryGetEnvPath(string Filename, out string? FullPath)
    {
        FullPath = GetEnvPathContaining(Filename);
        return FullPath is not null;
    }
    /// <summary>
    /// Runs unzip with -qq (quiet) and -o (overwrite without prompting), using Destination as the
    /// working directory so files land there. The archive path is quoted because all arguments
    /// travel in one string. Returns unzip's exit code, or -1 if the process could not be started.
    /// </summary>
    public static int UnzipArchive_Linux(string ArchivePath, string Destination)
    {
        return RunUtility(UnixUtils.unzip, $"-qq -o {QuoteArgument(ArchivePath)}", Destination);
    }

    /// <summary>
    /// Wraps value in double quotes using the Windows command-line backslash and quote rules that
    /// ProcessStartInfo argument strings follow. Backslashes are only counted at first and written
    /// once the next character is known, because their meaning depends on whether a quote follows.
    /// Example: a"b becomes "a\"b". Null is treated as an empty value and gives a pair of quotes.
    /// </summary>
    public static string QuoteArgument(string? value)
    {
        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char ch in value ?? "") {
            if (ch == '\\') {
                backslashes++;
                continue;
            }
            // Backslashes directly before a quote are written 2n+1 times, so the n literal
            // backslashes survive and the quote itself is escaped; e.g. two backslashes then a
            // quote emit five backslashes before the quote.
            quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(ch);
        }
        // Trailing backslashes sit right before the closing quote, so they are doubled to keep
        // them from escaping it; C:\dir\ becomes "C:\dir\\".
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }
    
    /// <summary>
    /// Suffix given to a file that is moved aside because it is locked, so the freed path can be
    /// written again.
    /// </summary>
    public const string LockedFileSuffix = ".oldver";
    // the following returns false if it failed to rename the file, true if renamed/deleted successfully
    public static Func<string, bool> LockedFileRename = (path) =>
    {
        // Moves with overwrite enabled, so an .oldver copy left by an earlier rename is replaced.
        // This default returns true or lets File.Move throw; the field is public and settable, and
        // ExtractZipArchiveAsync catches a throw here and reports that error in place of the first
        // one.
        File.Move(path, path + LockedFileSuffix, true);
        return true;
    };

    /// <summary>
    /// Decides whether an extracted file should get the execute bit. When the file utility is on
    /// PATH or at /usr/bin/file, its description is searched for the word 'executable'; otherwise
    /// the first four bytes go to HasExecutableMagic. Any exception, including a failure to open
    /// the file or run the utility, yields false, so the caller simply skips the chmod.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static async Task<bool> IsLinuxExecutable(string filename)
    {
        try {
            // The enum name is lowercased to 'file' for the PATH lookup; the fixed path is only a
            // fallback and is tested for existence next.
            string filePath = GetEnvPathContaining(UnixUtils.file.ToString().ToLower()) ?? "/usr/bin/file";
            if (!File.Exists(filePath)) {
                await using var file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(file);
                // ReadBytes returns fewer than four bytes for a short file; HasExecutableMagic
                // checks lengths, so a two-byte file starting with #! still counts.
                var headerBytes = reader.ReadBytes(4);
                return HasExecutableMagic(headerBytes);
            }
            
            var result = await GetUtilityOutputAsync(filePath, QuoteArgument(filename));
            return result.Contains("executable"); // lets hope this only exists on ELF files
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Each test checks the span length before indexing, so an empty or one-byte header returns
    /// false rather than throwing, while a two-byte header can still match the #! form.
    /// </summary>
    internal static bool HasExecutableMagic(ReadOnlySpan<byte> header)
    {
            // ELF (0x7F) or Shebang (#!)
            return (header.Length >= 4 && header[0] == 0x7F && header[1] == 0x45 && header[2] == 0x4C && header[3] == 0x46) ||
                   (header.Length >= 2 && header[0] == 0x23 && header[1] == 0x21);
    }

    /// <summary>
    /// Zip tools that record Unix permissions keep the st_mode in the high 16 bits of the external
    /// attributes, and the mask 64+8+1 is octal 0111, the three execute bits. Example: mode 0100755
    /// stored as 0x81ED0000 shifts down to 0x81ED, and 0x81ED &amp; 0x49 is 0x49, so true; mode
    /// 0644 gives 0x1A4 &amp; 0x49 = 0, so false.
    /// </summary>
    internal static bool ZipModeIsExecutable(int externalAttributes)
    {
        // any execute bit in the unix mode stored in the upper 16 bits
        return ((externalAttributes >> 16) & (64 // rwxrwxrwx user e(x)ecute
                                          + 8 // rwxrwxrwx group e(x)ecute
                                          + 1 // rwxrwxrwx others e(x)ecute
        )) != 0;
    }

    /// <summary>
    /// Writes one entry to destinationFilePath, truncating any existing file, then on Linux decides
    /// whether to chmod +x it. The using blocks close both streams before the content check, so the
    /// file utility or the header read sees the complete file.
    /// </summary>
    static async Task ExtractSingleEntryAsync(ZipArchiveEntry entry, string destinationFilePath, bool noExecutableMarking) {
        await using (var entryStream = entry.Open())
        await using (var fileStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
            await entryStream.CopyToAsync(fileStream);
        }

        if (OperatingSystem.IsLinux() && !noExecutableMarking) {
            // check if the file is ELF (has executable magic), or if it has a permission in it's metadata
            // the permission bits on unix are: rwxrwxrwx 
            bool isExec = entry.Comment == "AMP:unixflags:+x" || ZipModeIsExecutable(entry.ExternalAttributes) || await IsLinuxExecutable(destinationFilePath);
            
            if (isExec) {
                try {
                    // A non-zero chmod exit is only logged, so extraction carries on and the file
                    // stays without the execute bit.
                    int chmodResult = await RunUtilityAsync(UnixUtils.chmod, $"+x {QuoteArgument(destinationFilePath)}", "");
                    if (chmodResult != 0) {
                        DefaultLogger.Warning($"Failed to set executable flag for {entry.FullName}");
                    }
                } catch (Exception ex) {
                    DefaultLogger.Warning($"Error checking file type or setting permissions for {destinationFilePath}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Extracts a zip archive to destinationPath, creating directories as necessary.
    /// </summary>
    /// <param name="archivePath">Path to the zip archive to extract</param>
    /// <param name="destinationPath">Path to extract to</param>
    public static async Task ExtractZipArchiveAsync(string archivePath, string destinationPath, string? currentEntryPath = null, string? newEntryPath = null, string[]? skipFiles = null, bool overwriteExisting = true, bool deleteArchive = false, RunningTask? extractTask = null, List<string>? extractedEntryPaths = null, bool noExecutableMarking = false, Func<ZipArchiveEntry, bool>? allowExtractDelegate = null, bool throwOnError = false, bool renameLockedFiles = false)
    {
        // A missing archive throws before the outer try, so it reaches the caller even when
        // throwOnError is false; every later failure is logged and only rethrown when throwOnError
        // is set.
        if (!File.Exists(archivePath)) {
            throw new FileNotFoundException("Archive not found", archivePath);
        }
        // Made absolute once so the containment test below compares full paths with full paths; a
        // relative destination such as 'out' becomes the full path under the current directory.
        destinationPath = Path.GetFullPath(destinationPath);
        try {
            using var zipArchive = ZipFile.OpenRead(archivePath);
            // Progress is measured in uncompressed bytes (Length), summed over all entries before
            // the loop starts.
            long totalBytes = zipArchive.Entries.Sum(e => e.Length);
            long extractedBytes = 0;
            int lastProgress = 0;

            foreach (var entry in zipArchive.Entries) {
                // An entry is skipped when its bare file name, without directory, is in skipFiles
                // (a case-sensitive array match) or when allowExtractDelegate returns false for
                // it.
                if ((skipFiles?.Contains(entry.Name) ?? false) || allowExtractDelegate is { } aed && !aed(entry)) {
                    continue;
                }
            
                string? entryPath = null;
                string? destinationFilePath = null;
                // Turned true only once the write begins, so the locked-file retry in the catch
                // applies to write failures and not to path checks or directory errors raised
                // earlier; the UnauthorizedAccessException from the containment test therefore
                // never triggers a rename.
                bool renamedFileExtract = false;
                
                try {
                    // Both separator styles are mapped to the local one, so entries written as
                    // 'bin\tool' or 'bin/tool' land in the same subfolder.
                    entryPath = entry.FullName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);

                    // Remapping applies only when both paths are given and the entry starts with
                    // currentEntryPath, compared case-insensitively; e.g. current 'pkg' and new
                    // 'app' turn 'pkg/lib/a.dll' into 'app/lib/a.dll' (with local separators).
                    if (currentEntryPath != null && newEntryPath != null && entryPath.StartsWith(currentEntryPath, StringComparison.OrdinalIgnoreCase)) {
                        entryPath = entryPath.Replace(currentEntryPath, newEntryPath, StringComparison.OrdinalIgnoreCase);
                    }
                    
                    // GetFullPath collapses '..' segments, so an entry named like '../x' has
                    // already been resolved to its real target when the check below runs.
                    destinationFilePath = Path.GetFullPath(Path.Combine(destinationPath, entryPath));
            
                    // Security: Prevent Zip Slip vulnerability
                    var pathComparsion = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                    // The trailing separator stops sibling folders from passing the prefix test:
                    // with destination /srv/app, /srv/app2/x does not start with /srv/app/ and is
                    // rejected. Case is ignored only on Windows. The thrown exception lands in the
                    // per-entry catch below, so the entry is logged and skipped unless
                    // throwOnError is set.
                    var destinationRoot = Path.EndsInDirectorySeparator(destinationPath) ? destinationPath : destinationPath + Path.DirectorySeparatorChar;
                    if (!destinationFilePath.StartsWith(destinationRoot, pathComparsion) && !string.Equals(destinationFilePath, destinationPath, pathComparsion)) {
                        throw new UnauthorizedAccessException($"Attempted to extract {entry.FullName} outside of the destination path {destinationPath} (Entry path was {entryPath})");
                    }
            
                    // Directories in ZIP archives might be entries themselves or just implied by file paths
                    if (entry.FullName.EndsWith("/", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith("\\", StringComparison.OrdinalIgnoreCase)) {
                        // Explicit directory entries are created even when empty, and they add
                        // nothing to progress or to extractedEntryPaths.
                        if(!Directory.Exists(destinationFilePath)) {
                            Directory.CreateDirectory(destinationFilePath);
                        }
                        continue; // Skip to next entry if it's just a directory
                    }
            
                    // Ensure the target directory exists before extracting the file
                    var destinationFileDir = Path.GetDirectoryName(destinationFilePath);
                    if(!string.IsNullOrEmpty(destinationFileDir) && !Directory.Exists(destinationFileDir)) {
                        Directory.CreateDirectory(destinationFileDir);
                    }
            
                    // Overwrite check before extraction
                    if(!overwriteExisting && File.Exists(destinationFilePath)){
                        // With overwriteExisting false an existing file is left alone, and the
                        // entry counts neither toward progress nor toward extractedEntryPaths.
                        continue;
                    }

                    renamedFileExtract = true; // this is used for the rename locked file logic below
                    await ExtractSingleEntryAsync(entry, destinationFilePath, noExecutableMarking);
                    extractedBytes += entry.Length;
                    // Integer percent of uncompressed bytes; e.g. 50 of 200 bytes gives 25. When
                    // every entry is empty totalBytes is 0 and 100 is reported instead of dividing
                    // by zero.
                    int progressPercent = totalBytes > 0 ? (int)((extractedBytes * 100) / totalBytes) : 100;
                    // Only changes are pushed to the task, so many small entries within the same
                    // percent cause a single update.
                    if (extractTask is { } && progressPercent != lastProgress) {
                        lastProgress = progressPercent;
                        extractTask.ProgressPercent = lastProgress;
                    }

                    // Records the path after remapping, relative to destinationPath and with local
                    // separators.
                    extractedEntryPaths?.Add(entryPath);
                } catch (Exception ex) {
                    bool handled = false;

                    // A retry needs all four: renaming enabled, a failure during the write, an
                    // exception IsFileInUseError treats as a lock, and a file already at the
                    // target. The locked file is moved aside with LockedFileRename and the entry
                    // is written again to the freed path, with progress and extractedEntryPaths
                    // updated just as on the normal path.
                    if (renameLockedFiles && renamedFileExtract && IsFileInUseError(ex) && File.Exists(destinationFilePath)) {
                        // try again!
                        try {
                            if (LockedFileRename(destinationFilePath!)) {
                                await ExtractSingleEntryAsync(entry, destinationFilePath!, noExecutableMarking);
                                extractedBytes += entry.Length;
                                int progressPercent = totalBytes > 0 ? (int)((extractedBytes * 100) / totalBytes) : 100;
                                if (extractTask is { } && progressPercent != lastProgress) {
                                    lastProgress = progressPercent;
                                    extractTask.ProgressPercent = lastProgress;
                                }

                                extractedEntryPaths?.Add(entryPath!);
                                handled = true;
                            }
                        } catch (Exception ex2) {
                            ex = ex2;  // now we report the new error if this fails
                        }
                    }
                    
                    if (!handled) {
                        // Per-entry failures are logged and the loop moves on; with throwOnError
                        // the wrapped IOException leaves the loop, is logged again by the outer
                        // catch and is rethrown there.
                        DefaultLogger.Warning($"Failed to extract archive entry: {entry.FullName} - {ex.Message}");
                        DefaultLogger.WriteException(ex);
                        // optionally re-throw or handle more gracefully
                        if (throwOnError) {
                            throw new IOException($"Failed to extract archive entry '{entry.FullName}': {ex.Message}", ex);
                        }
                    }
                }
            }
            // Runs only when the loop completes without an escaping exception; a failure here goes
            // to the outer catch like any other.
            if (deleteArchive) {
                File.Delete(archivePath);
            }
        } catch (Exception ex) {
            DefaultLogger.Error($"Failed to extract archive: {ex.Message}");
            DefaultLogger.WriteException(ex);
            // re-throw if you want the caller to handle major failures
            if (throwOnError) {
                throw;
            }
        }
    }

    /// <summary>
    /// Treats any UnauthorizedAccessException as a lock, and an IOException whose HResult has 32 or
    /// 33 in its low 16 bits; e.g. HResult 0x80070020 masks to 0x20, which is 32, so it counts.
    /// Every other exception, including an IOException with another code, returns false.
    /// </summary>
    public static bool IsFileInUseError(Exception ex)
    {
        if (ex is UnauthorizedAccessException) {
            return true;
        }
        
        if (ex is IOException ioEx) {
            int hResult = ioEx.HResult & 0xFFFF;
            return hResult == 32 || hResult == 33;
        }

        return false;
    }
    
    /// <summary>
    /// Clears ReadOnly on every file and folder below path, then on path itself, before the
    /// recursive delete, since a read-only entry can make the delete fail on Windows. A missing
    /// directory returns without doing anything.
    /// </summary>
    public static void DeleteDirectoryForce(string path)
    {
        var dirInfo = new DirectoryInfo(path);
        if (!dirInfo.Exists) {
            return;
        }

        foreach (var fsInfo in dirInfo.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)) {
            fsInfo.Attributes &= ~FileAttributes.ReadOnly;
        }

        dirInfo.Attributes &= ~FileAttributes.ReadOnly;
        dirInfo.Delete(true);
    }

    /// <summary>
    /// Resolves the enum name through PATH and forwards to the string overload without a
    /// cancellation token.
    /// </summary>
    public static int RunUtility(UnixUtils Utility, string Arguments, string WorkingDirectory = "", RunningTask? MonitorTask = null, bool Hidden = false, Action<string>? OutputLine = null) => RunUtility(GetEnvPathContaining(Utility.ToString().ToLower())!, Arguments, WorkingDirectory, MonitorTask, Hidden, OutputLine);

    /// <summary>
    /// Starts the executable and blocks the calling thread until it exits, returning its exit code,
    /// or -1 when Process.Start throws. A relative name is looked up on PATH, and a name found
    /// nowhere throws FileNotFoundException before anything starts. Output is redirected when
    /// Hidden is set or OutputLine is given, and the process tree is killed if ct is cancelled or
    /// MonitorTask moves to PendingCancellation.
    /// </summary>
    public static int RunUtility(string ExecutableFile, string Arguments, string WorkingDirectory = "", RunningTask? MonitorTask = null, bool Hidden = false, Action<string>? OutputLine = null, CancellationToken ct = default)
    {
        var ExecutablePath = Path.IsPathRooted(ExecutableFile) ? ExecutableFile : GetEnvPathContaining(ExecutableFile);
        if (string.IsNullOrEmpty(ExecutablePath)) {
            throw new FileNotFoundException("Couldn't find the specified application: " + ExecutableFile, ExecutableFile);
        }

        // Built only for the log and error messages; the process itself receives ExecutablePath
        // and Arguments separately.
        var CommandLine = $"\"{ExecutableFile}{(string.IsNullOrEmpty(Arguments) ? "" : " ")}{Arguments}\"";
        DefaultLogger.Debug($"Running command line: {CommandLine} from \"{WorkingDirectory}\"");
        
        var procStartInfo = new ProcessStartInfo {
            FileName = ExecutablePath, Arguments = Arguments, WorkingDirectory = WorkingDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardError = Hidden, RedirectStandardOutput = Hidden
        };
        
        if (OutputLine is not null) {
            procStartInfo.RedirectStandardError = true;
            procStartInfo.RedirectStandardOutput = true;
        }

        Process proc;
        try {
            proc = Process.Start(procStartInfo)!;
            // The registration kills the whole tree with Kill(true); the HasExited test and the
            // try keep a cancel that arrives after exit from throwing out of the callback.
            if (ct != CancellationToken.None) {
                // ReSharper disable once AccessToDisposedClosure
                ct.Register(() => {
                    try {    
                        DefaultLogger.Info($"Cancellation requested, killing process...");
                        // ReSharper disable once AccessToDisposedClosure
                        if (!proc.HasExited)
                            proc.Kill(true);
                    } catch (Exception ex) {
                        DefaultLogger.Warning($"Failed to kill process on cancellation: {ex.Message}");
                    }   
                });
            }
        } catch (Exception e) {
            DefaultLogger.Error($"Unable to run {CommandLine} - {e.Message}");
            DefaultLogger.WriteException(e);
            return -1;
        }
        
        // e.Data is null when a stream closes; the handler forwards it as is, so OutputLine must
        // accept null. Hidden output with no OutputLine is read and dropped, so a full pipe does
        // not block the process.
        DataReceivedEventHandler outputHandler = (sender, e) => OutputLine?.Invoke(e.Data!);
        
        // Both redirect flags are always set together above, so testing RedirectStandardOutput
        // covers stderr as well; one handler receives lines from both streams.
        if (procStartInfo.RedirectStandardOutput) {
            proc.OutputDataReceived += outputHandler;
            proc.ErrorDataReceived += outputHandler;
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
        }
        
        // Kills the tree when the monitored task moves to PendingCancellation, linking the
        // RunningTask to the process for the whole run.
        if (MonitorTask is not null) {
            // ReSharper disable once AccessToDisposedClosure
            // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
            MonitorTask.StateChanged += (s, e) => {
                if (e.NewState == TaskState.PendingCancellation) {
                    proc.Kill(true);
                }
            };
        }
        // The parameterless WaitForExit also waits for the asynchronous readers to reach end of
        // stream, so every line has reached OutputLine before the handlers are detached.
        proc.WaitForExit();
        if (procStartInfo.RedirectStandardOutput) {
            proc.OutputDataReceived -= outputHandler;
            proc.ErrorDataReceived -= outputHandler;
        }
        
        return proc.ExitCode;
    }
    
    /// <summary>
    /// Same start-up as RunUtility, but it returns the running Process at once instead of waiting,
    /// or null when Process.Start throws; the caller owns the returned Process and decides when to
    /// wait on or dispose it. Output events are wired only when OutputLine is given.
    /// </summary>
    public static Process? RunUtilityInBackground(string ExecutableFile, string Arguments, string WorkingDirectory = "", RunningTask? MonitorTask = null, bool Hidden = false, Action<string>? OutputLine = null)
    {
        var ExecutablePath = Path.IsPathRooted(ExecutableFile) ? ExecutableFile : GetEnvPathContaining(ExecutableFile);
        if (string.IsNullOrEmpty(ExecutablePath)) {
            throw new FileNotFoundException("Couldn't find the specified application: " + ExecutableFile, ExecutableFile);
        }

        var CommandLine = $"\"{ExecutableFile}{(string.IsNullOrEmpty(Arguments) ? "" : " ")}{Arguments}\"";
        var procStartInfo = new ProcessStartInfo {
            FileName = ExecutablePath, Arguments = Arguments, WorkingDirectory = WorkingDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardError = Hidden, RedirectStandardOutput = Hidden,
        };
        
        if (OutputLine is not null) {
            procStartInfo.RedirectStandardError = true;
            procStartInfo.RedirectStandardOutput = true;
        }
        
        // Logs the full arguments; the sensitive flag stays at its default of false here.
        LogProcArgs(procStartInfo);

        Process proc;
        try {
            proc = Process.Start(procStartInfo)!;
        } catch (Exception e) {
            DefaultLogger.Error($"Unable to run {CommandLine} - {e.Message}");
            DefaultLogger.WriteException(e);
            return null;
        }
        
        // OutputLine is invoked without a null check; the handler is attached only when OutputLine
        // is not null, and e.Data arrives as null when a stream closes.
        DataReceivedEventHandler outputHandler = (sender, e) => OutputLine!(e.Data!);
        
        if (OutputLine is not null) {
            proc.OutputDataReceived += outputHandler;
            proc.ErrorDataReceived += outputHandler;
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
        }
        
        if (MonitorTask is not null) {
            // ReSharper disable once AccessToDisposedClosure
            // ReSharper disable once PossiblyImpureMethodCallOnReadonlyVariable
            MonitorTask.StateChanged += (s, e) => {
                // Either the new state or the task's CancelPending flag triggers the kill; the
                // output handlers are then detached so no further lines reach OutputLine.
                if (e.NewState == TaskState.PendingCancellation || MonitorTask.CancelPending) {
                    proc.Kill(true);
                    if (OutputLine is not null) {
                        proc.OutputDataReceived -= outputHandler;
                        proc.ErrorDataReceived -= outputHandler;
                    }
                }
            };
        }
        
        return proc;
    }
    
    /// <summary>
    /// Writes the command line at Debug level; with sensitiveArgs and non-empty arguments a
    /// placeholder replaces them, while the file name and working directory are always logged.
    /// </summary>
    private static void LogProcArgs(ProcessStartInfo p, bool sensitiveArgs = false)
    {
        var Arguments = sensitiveArgs && !string.IsNullOrEmpty(p.Arguments) ? "(sensitive arguments not logged)" : p.Arguments;
        var CommandLine = $"\"{p.FileName}{(string.IsNullOrEmpty(Arguments) ? "" : " ")}{Arguments}\"";
        DefaultLogger.Debug($"Running command line: {CommandLine} from \"{p.WorkingDirectory}\"");
    }

    /// <summary>
    /// Enum overload: the lowercased name is resolved through PATH and every option is forwarded
    /// unchanged.
    /// </summary>
    public static Task<int> RunUtilityAsync(UnixUtils Utility, string Arguments, string WorkingDirectory = "", string? RunAsUser = null, bool SensitiveArgs = false, IDictionary<string, string>? EnvironmentArgs = null, int timeoutMs = -1, bool throwOnTimeout = false, Action<string>? outputLine = null, bool hidden = false)
        => RunUtilityAsync(GetEnvPathContaining(Utility.ToString().ToLower())!, Arguments, WorkingDirectory, RunAsUser, SensitiveArgs, EnvironmentArgs, timeoutMs, throwOnTimeout, outputLine, hidden);
    
    /// <summary>
    /// Asynchronous counterpart of RunUtility whose Start call below also receives RunAsUser and
    /// the sensitive flag. EnvironmentArgs are added to the start info before launch. With
    /// timeoutMs above zero the wait is bounded, otherwise it lasts until exit. The exit code is
    /// returned whenever nothing throws, including for a process killed on timeout.
    /// </summary>
    public static async Task<int> RunUtilityAsync(string ExecutableFile, string Arguments, string WorkingDirectory = "", string? RunAsUser = null, bool SensitiveArgs = false, IDictionary<string, string>? EnvironmentArgs = null, int timeoutMs = -1, bool throwOnTimeout = false, Action<string>? outputLine = null, bool hidden = false)
    {
        var ExecutablePath = Path.IsPathRooted(ExecutableFile) ? ExecutableFile : GetEnvPathContaining(ExecutableFile);
        if (string.IsNullOrEmpty(ExecutablePath)) {
            throw new FileNotFoundException("Couldn't find the specified application: " + ExecutableFile, ExecutableFile);
        }
        
        var utilProc = new ProcessStartInfo {
            FileName = ExecutablePath, Arguments = Arguments, WorkingDirectory = WorkingDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardError = hidden, RedirectStandardOutput = hidden,
        };
        
        if (outputLine is not null) {
            utilProc.RedirectStandardError = true;
            utilProc.RedirectStandardOutput = true;
        }
        
        LogProcArgs(utilProc, SensitiveArgs);
        
        // Variables have to be added before the start call below, since a running process's
        // environment cannot be changed.
        EnvironmentArgs?.ForEach(kvp => {
            utilProc.AddEnvironmentVariable(kvp.Key, kvp.Value);
        });

        AMPProcess proc = AMPProcess.Start(utilProc, RunAsUser, false, SensitiveArgs);
        
        // Hidden output with no outputLine is read and dropped, so a full pipe does not block the
        // process.
        DataReceivedEventHandler outputHandler = (sender, e) => outputLine?.Invoke(e.Data!);
        
        if (utilProc.RedirectStandardOutput) {
            proc.OutputDataReceived += outputHandler;
            proc.ErrorDataReceived += outputHandler;
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
        }
        
        // A CancellationTokenSource with a delay cancels the wait after timeoutMs; e.g. 30000
        // allows thirty seconds. On expiry the tree is killed and awaited so ExitCode can be read,
        // and TimeoutException is thrown only when throwOnTimeout is set.
        if (timeoutMs > 0) {
            using var cts = new CancellationTokenSource(timeoutMs);
                try {
                    await proc.WaitForExitAsync(cts.Token);
                } catch(OperationCanceledException) {
                    proc.Kill(true);
                    await ((Process)proc).WaitForExitAsync();
                    if (throwOnTimeout)
                        throw new TimeoutException("The process failed to exit in the expected time period.");
                }
        } else
            await proc.WaitForExitAsync();   
        
        // With an output callback and an exited process, one more wait of up to a second gives
        // buffered lines a chance to reach outputLine before the handlers are detached; a timeout
        // on that wait is swallowed.
        if (outputLine is not null) {
            if (proc.HasExited) {
                using var cts = new CancellationTokenSource(1000);
                try {
                    await proc.WaitForExitAsync(cts.Token);
                } catch(OperationCanceledException) { }
            }
            proc.OutputDataReceived -= outputHandler;
            proc.ErrorDataReceived -= outputHandler;
        }

        return proc.ExitCode;
    }
    
    /// <summary>
    /// Runs a command and returns its trimmed stdout, with stderr appended after it when
    /// IncludeStdErr is set. A missing executable throws FileNotFoundException before the try; any
    /// later failure is logged and yields an empty string, so an empty result covers both failure
    /// and no output.
    /// </summary>
    public static string GetUtilityOutput(string ExecutableFile, string Arguments, string WorkingDirectory = "", string? RunAsUser = null, bool IncludeStdErr = false, int timeoutMs = 5000, string? input = null)
    {
        var ExecutablePath = Path.IsPathRooted(ExecutableFile) ? ExecutableFile : GetEnvPathContaining(ExecutableFile);
        if (string.IsNullOrEmpty(ExecutablePath)) {
            throw new FileNotFoundException("Couldn't find the specified application: " + ExecutableFile, ExecutableFile);
        }
        
        var procStartInfo = new ProcessStartInfo {
            FileName = ExecutablePath, Arguments = Arguments, WorkingDirectory = WorkingDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = IncludeStdErr, RedirectStandardInput = input != null
        };
        
        LogProcArgs(procStartInfo);
        
        try {
            using AMPProcess proc = AMPProcess.Start(procStartInfo, RunAsUser);
            // Output is read while the process runs, so one that fills its stdout pipe is not
            // blocked until timeoutMs.
            var outputRead = proc.StandardOutput.ReadToEndAsync();
            var errorRead = IncludeStdErr ? proc.StandardError.ReadToEndAsync() : null;
            // stdin is redirected only when input is given; closing it after the write signals end
            // of input, so a program reading to EOF can finish.
            if (input != null) {
                proc.StandardInput.Write(input);
                proc.StandardInput.Flush();
                proc.StandardInput.Close();
            }
            // With a positive timeoutMs a process still running afterwards is killed, its pipes
            // close and the pending reads complete. A timeoutMs of zero or below skips the kill,
            // so the reads below block until the process closes its output.
            proc.WaitForExit(timeoutMs); // shorter wait, and a kill call afterwards to mitigate disk writes blocking process exit
            if (timeoutMs > 0 && !proc.HasExited) {
                proc.Kill();
            }
            // Both reads were started before the wait, so blocking on their results here only
            // collects text that was already being consumed.
            string output = outputRead.GetAwaiter().GetResult();
            if (IncludeStdErr) output += errorRead!.GetAwaiter().GetResult();
            return output.Trim();
        } catch (Exception e) {
            DefaultLogger.Warning($"Unable to run {ExecutableFile} - {e.Message}");
            DefaultLogger.WriteException(e);
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Awaitable form of GetUtilityOutput with two differences: there is no catch, so start and
    /// wait failures reach the caller, and stderr is always redirected and read even when
    /// IncludeStdErr is false, with its text then discarded.
    /// </summary>
    public static async Task<string> GetUtilityOutputAsync(string ExecutableFile, string Arguments, string WorkingDirectory = "", string? RunAsUser = null, bool IncludeStdErr = false, int timeoutMs = 5000, string? input = null)
    {
        var ExecutablePath = Path.IsPathRooted(ExecutableFile) ? ExecutableFile : GetEnvPathContaining(ExecutableFile);
        if (string.IsNullOrEmpty(ExecutablePath)) {
            throw new FileNotFoundException("Couldn't find the specified application: " + ExecutableFile, ExecutableFile);
        }
        
        var procStartInfo = new ProcessStartInfo {
            FileName = ExecutablePath, Arguments = Arguments, WorkingDirectory = WorkingDirectory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null
        };
        
        LogProcArgs(procStartInfo);
        
        using AMPProcess proc = AMPProcess.Start(procStartInfo, RunAsUser);
        var outputRead = proc.StandardOutput.ReadToEndAsync();
        // Reading stderr whether or not it is returned keeps the child from stalling on a full
        // error pipe.
        var errorRead = proc.StandardError.ReadToEndAsync();
        if (input != null) {
            await proc.StandardInput.WriteAsync(input);
            await proc.StandardInput.FlushAsync();
            proc.StandardInput.Close();
        }
        await proc.WaitForExitAsync(timeoutMs); // shorter wait, and a kill call afterwards to mitigate disk writes blocking process exit
        if (timeoutMs > 0 && !proc.HasExited) {
            proc.Kill();
        }
        string output = await outputRead;
        if (IncludeStdErr) output += await errorRead;
        return output.Trim();
    }
    
    /// <summary>
    /// Resolves a symbolic link to its full path (on Linux)
    /// </summary>
    /// <param name="Path">The symbolic link to resolve</param>
    /// <returns>The target of the link, or the Path parameter if path cannot be resolved (or if it's already a full path)</returns>
    public static string? ResolveSymbolicLinks(string? Path)
    {
        if (Path == null) {
            return null;
        }

        // readlink -f resolves every link along the path and prints the canonical path, -n drops
        // the trailing newline and -s suppresses error messages. An empty result, which is also
        // what GetUtilityOutput returns on failure, falls back to the input; if readlink is not on
        // PATH, the FileNotFoundException from GetUtilityOutput reaches the caller.
        string readlinkOutput = GetUtilityOutput("readlink", $"-s -f -n {QuoteArgument(Path)}");
        if (!string.IsNullOrWhiteSpace(readlinkOutput)) {
            return readlinkOutput;
        }
        return Path;
    }
    
    /// <summary>
    /// Hashes the file with MD5 and formats the 16 digest bytes through a Guid as 32 lowercase hex
    /// characters without dashes. Guid reads its first three fields little-endian, so the text
    /// differs from the usual MD5 hex string in the order of the first eight bytes, and comparisons
    /// must use this same method. A missing file throws; access and other failures return an empty
    /// string.
    /// </summary>
    public static string GetFileHash(string Filename)
    {
        if (!File.Exists(Filename)) {
            throw new FileNotFoundException("File not found", Filename);
        }
        try {
            using var md5 = MD5.Create();
            using var fileStream = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] MD5Bytes = md5.ComputeHash(fileStream);
            var GUID = new Guid(MD5Bytes);
            return GUID.ToString("N");
        } catch (UnauthorizedAccessException ae) {
            DefaultLogger.Warning($"Unable to calculate file hash for {Filename} : {ae}");
            return "";
        } catch {
            return "";
        }
    }

    /// <summary>
    /// Returns the MD5 of the UTF-8 bytes as 32 uppercase hex characters: BitConverter puts dashes
    /// between the bytes and Replace removes them. Any exception yields an empty string. The casing
    /// differs from GetFileHash, which is lowercase.
    /// </summary>
    public static string CalculateStringMD5Sum(string data)
    {
        try {
            byte[] hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(data));
            return BitConverter.ToString(hashBytes).Replace("-", "");
        } catch {
            return "";
        }
    }

    /// <summary>
    /// Creates an empty file only when none exists; an existing file keeps its contents and
    /// timestamps.
    /// </summary>
    public static void TouchFile(string Filename)
    {
        if (!File.Exists(Filename)) {
            File.WriteAllBytes(Filename, []);
        }
    }

    /// <summary>
    /// Divides by 1024 while the value is strictly above 1024 and a larger unit remains, and
    /// integer division truncates at each step. Example: 1536 becomes '1 KiB', 1024 stays '1024 B',
    /// and values beyond the PiB range keep counting in PiB.
    /// </summary>
    public static string GetFriendlyFileSize(long input)
    {
        var unit = new[] { "B", "KiB", "MiB", "GiB", "TiB", "PiB" };
        int i;
        // ReSharper disable once EmptyEmbeddedStatement
        for (i = 0; input > 1024 && i < unit.Length - 1; input /= 1024, i++) ;
        return $"{input} {unit[i]}";
    }
        
    /// <summary>
    /// Same loop in floating point, rounded only at the end: 1536 gives 1.5 KiB and 1,572,864 gives
    /// 1.5 MiB with the default two decimals.
    /// </summary>
    public static string GetFriendlyFileSize(double input, int precision = 2)
    {
        var unit = new[] { "B", "KiB", "MiB", "GiB", "TiB", "PiB" };
        int i;
        // ReSharper disable once EmptyEmbeddedStatement
        for (i = 0; input > 1024 && i < unit.Length - 1; input /= 1024, i++) ;
        return $"{Math.Round(input, precision)} {unit[i]}";
    }
    
    /// <summary>
    /// Converts a value in bytes to a human readable format but in bits
    /// </summary>
    public static string GetFriendlyFileSizeBitsFromBytes(double input, int precision = 2)
    {
        var unit = new[] { "b", "Kbit", "Mbit", "Gbit", "Tbit", "Pbit" };
        // Bytes become bits first and are then scaled by 1000 per step, not 1024; e.g. 1,000,000
        // bytes is 8,000,000 bits, which becomes 8000 Kbit and then 8 Mbit.
        input = input * 8;
        int i;
        // ReSharper disable once EmptyEmbeddedStatement
        for (i = 0; input > 1000 && i < unit.Length - 1; input /= 1000, i++) ;
        return $"{Math.Round(input, precision)} {unit[i]}";
    }

    /// <summary>
    /// Streams url to a random file in the temp folder and, once the body is complete, moves it
    /// over filename, replacing any existing file. It uses the shared Client, not the
    /// IPv4-preferring client. On cancellation the task is ended as Cancelled and false is
    /// returned; on any exception the task is ended as Failed with the message. The task is ended
    /// as Finished only when autoRemoveTask is set.
    /// </summary>
    public static async Task<bool> DownloadFileWithProgressAsyncNew(string url, string filename, RunningTask task, bool autoRemoveTask = true, string userAgent = "CaldaNix/AMP_DLM")
    {
        DateTime startTime = DateTime.UtcNow;
        bool result = false;
        string? tempPath = null;
        long currentBytesRead = 0;
        try {
            tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            DefaultLogger.Debug($"Downloading {url}, saving to {filename}...");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(userAgent);

            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            long? totalBytes = response.Content.Headers.ContentLength;
            long totalByteValue = totalBytes ?? 0L; // zero means no progress possible as a fraction
            
            var buffer = new byte[8192];

            int prevProgressPercent = 0;
            await using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer).ConfigureAwait(false)) > 0) {
                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead)).ConfigureAwait(false);
                        currentBytesRead += bytesRead;
                        // A percent is computed only when the server sent Content-Length; without
                        // it the value stays 0, and because prevProgressPercent also starts at 0
                        // no progress update is sent.
                        int currentProgressPercent = totalByteValue > 0 ? (int)((currentBytesRead * 100) / totalByteValue) : 0;
                        if (currentProgressPercent != prevProgressPercent) {
                            prevProgressPercent = currentProgressPercent;

                            UpdateTaskProgress(task, startTime, currentBytesRead, totalByteValue, currentProgressPercent);
                        }

                        // Cancellation is polled once per chunk, after the write, so a cancel is
                        // noticed only when the next chunk arrives.
                        if (task?.CancelPending ?? false) {
                            task.End(TaskState.Cancelled);
                            return false;
                        }
                    } 
                }
            }
            
            File.Move(tempPath, filename, true);
            result = true;
            if (autoRemoveTask) {
                task?.End(TaskState.Finished);
            }
        } catch (Exception ex) {
            DefaultLogger.Debug($"Failed Download: {url}");
            DefaultLogger.WriteException(ex);
            task?.End(TaskState.Failed, ex.Message);
        }
        return result;
    }
    
    /// <summary>
    /// Speed is bytes read over elapsed seconds, and the ETA is remaining bytes over that speed,
    /// truncated to whole seconds. Example: 5 MiB read in 2 s gives 2.5 MiB/sec, and 10 MiB
    /// remaining gives an ETA of 00:00:04.
    /// </summary>
    static void UpdateTaskProgress(RunningTask task, DateTime startTime, long bytesRead, long totalBytes, int progress) {
        var elapsedTime = DateTime.UtcNow.Subtract(startTime);
        var bytesPerElapsedSecond = bytesRead / elapsedTime.TotalSeconds;

        var bytesRemaining = totalBytes - bytesRead;
        var estRemainingTime = bytesRemaining / bytesPerElapsedSecond;
                                   
        var downloadSpeed = GetFriendlyFileSize(bytesPerElapsedSecond, 2) + "/sec";
        var eta = new TimeSpan(0, 0, (int)estRemainingTime);

        task.Speed = $"ETA {eta} @{downloadSpeed}";
        task.IsIndeterminate = false;
        task.ProgressPercent = progress;
    }
    
    /// <summary>
    /// Default-configured client for DownloadFileWithProgressAsyncNew; the one instance is shared
    /// across calls so connections are pooled.
    /// </summary>
    static readonly HttpClient Client = new();

    /// <summary>
    /// Connection callback that resolves the host itself and connects to the first IPv4 address,
    /// falling back to the first address of any family; a host with no addresses throws a
    /// HostNotFound SocketException.
    /// </summary>
    public static readonly SocketsHttpHandler preferIPv4Handler = new SocketsHttpHandler
    {
        ConnectCallback = async (context, cancellationToken) => {
            var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
            var preferred = addresses.ToList().Find(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            if (preferred == null)
                throw new SocketException((int)SocketError.HostNotFound, $"Name resolution failure for {context.DnsEndPoint.Host}");

            var ep = new IPEndPoint(preferred, context.DnsEndPoint.Port);
            var socket = new Socket(ep.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync(ep, cancellationToken);
            // ownsSocket makes disposing the stream close the socket, so the handler's connection
            // cleanup also releases it.
            return new NetworkStream(socket, ownsSocket: true);
        }
    };

    /// <summary>
    /// Client built on preferIPv4Handler and used by DownloadFileWithProgressAsync; both fields are
    /// public, so other code can share this connection pool.
    /// </summary>
    public static readonly HttpClient client = new HttpClient(preferIPv4Handler);

    /// <summary>
    /// Downloads url to a random temp file, deletes any existing filename, then moves the temp file
    /// into place, falling back to copy plus delete when the move throws an IOException.
    /// Cancellation comes from ct or from task.CancelPending; both surface as
    /// OperationCanceledException and end the task as Cancelled. Every failure returns false, and
    /// the task is ended only when endTaskOnFailure is set; quiet logs just the message instead of
    /// the full exception.
    /// </summary>
    public static async Task<bool> DownloadFileWithProgressAsync(string url, string filename, RunningTask task, bool autoRemoveTask = true, string UserAgent = "CaldaNix-AMP/2", CancellationToken ct = default, bool endTaskOnFailure = true, bool quiet = false)
    {
        void failTask(TaskState state, string reason = "") {
            if (endTaskOnFailure) {
                task?.End(state, reason);
            }
        }
        DateTime startTime = DateTime.UtcNow;
        bool result = false;
        try {
            string targetFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            DefaultLogger.Debug($"Downloading {url}, saving to {filename}...");
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.UserAgent.ParseAdd(UserAgent);

            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // -1 marks a response without a Content-Length header.
            long totalBytes = response.Content.Headers.ContentLength ?? -1;
            var buffer = new byte[8192];
            
            var contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var fileStream = new FileStream(targetFile, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true)) {
                long totalBytesRead = 0;
                int bytesRead;

                // Runs after every chunk: speed and ETA are worked out as in UpdateTaskProgress,
                // and the task's CancelPending flag becomes an OperationCanceledException, so the
                // outer catch ends the task as Cancelled. A null task makes it return at once, so
                // cancellation then comes only from ct.
                void updateProgress(long bytesReadSoFar) {
                    if (task is null) {
                        return;
                    }
                    var elapsedTime = DateTime.UtcNow.Subtract(startTime);
                    var bytesPerElapsedSecond = bytesReadSoFar / elapsedTime.TotalSeconds;
                    var bytesRemaining = totalBytes - bytesReadSoFar;
                    var estRemainingTime = bytesRemaining / bytesPerElapsedSecond;
                    var downloadSpeed = GetFriendlyFileSize(bytesPerElapsedSecond, 2) + "/sec";
                    var eta = new TimeSpan(0, 0, (int)estRemainingTime);

                    task.Speed = $"ETA {eta} @{downloadSpeed}";
                    task.IsIndeterminate = false;
                    task.ProgressPercent = (int)((double)totalBytesRead / totalBytes * 100);
                    if (task.CancelPending) {
                        throw new OperationCanceledException();
                    }
                }

                while ((bytesRead = await contentStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct).ConfigureAwait(false);
                    totalBytesRead += bytesRead;

                    updateProgress(totalBytesRead);
                }

                // The file and response streams are flushed and disposed here, before the move, so
                // the file is complete and no longer held open when it is renamed; the enclosing
                // await using disposes fileStream again at the end of the block.
                await fileStream.FlushAsync(ct).ConfigureAwait(false);
                await fileStream.DisposeAsync();
                await contentStream.DisposeAsync();
                
                // The existing target is deleted first because File.Move without the overwrite
                // flag throws when the destination exists.
                if (File.Exists(filename)) {
                    DefaultLogger.Debug($"File already exists: {filename}, deleting...");
                    try {
                        File.Delete(filename);
                    } catch (Exception ex) {
                        DefaultLogger.Warning($"Unable to delete {filename} : {ex.Message}");
                        failTask(TaskState.Failed, $"Unable to replace {filename}: {ex.Message}");
                        return false;
                    }   
                }
                DefaultLogger.Debug($"Moving {targetFile} to {filename}...");
                try {
                    File.Move(targetFile, filename);
                }
                catch (IOException ex) {
                    // An IOException from the move falls back to a copy with overwrite followed by
                    // deleting the temp file; any other exception type fails the download
                    // directly.
                    DefaultLogger.Warning($"Unable to move {targetFile} to {filename} : {ex.Message}");
                    try {
                        File.Copy(targetFile, filename, true);
                        File.Delete(targetFile);
                    }
                    catch (Exception e2) {
                        DefaultLogger.Warning($"Failed to copy and delete file: {e2.Message}");
                        failTask(TaskState.Failed, $"Unable to save {filename}: {e2.Message}");
                        return false;
                    }
                }
                catch (Exception e2) {
                    DefaultLogger.Warning($"Unable to move {targetFile} to {filename} : {e2.Message}");
                    failTask(TaskState.Failed, $"Unable to save {filename}: {e2.Message}");
                    return false;
                }

                result = true;
                // Finished is set only when autoRemoveTask is true and a task was given; otherwise
                // ending the task is left to the caller.
                if (autoRemoveTask && task is { }) {
                    task.End(TaskState.Finished);
                }
            }
        } catch (OperationCanceledException) {
            DefaultLogger.Debug($"Download cancelled: {url}");
            failTask(TaskState.Cancelled);
            return false;
        } catch (Exception ex) {
            if (quiet) {
                DefaultLogger.Debug($"Failed Download: {url} - {ex.Message}");
            } else {
                DefaultLogger.Debug($"Failed Download: {url}");
                DefaultLogger.WriteException(ex);
            }
            failTask(TaskState.Failed, ex.Message);
            return false;
        }
        return result;
    }
    
    /// <summary>
    /// Writes newData to filePath.tmp first, so a failed write leaves the current file untouched.
    /// If filePath exists, File.Replace swaps the temp file in and keeps the previous contents as
    /// filePath.old, replacing any earlier backup; otherwise the temp file is simply renamed.
    /// Errors are logged, not thrown, so the returned task completes normally even when saving
    /// failed.
    /// </summary>
    public static async Task SaveFileWithBackup(string filePath, string newData)
    {
        var backupFilePath = filePath + ".old";
        var tempFilePath = filePath + ".tmp";
        
        try {
            await File.WriteAllTextAsync(tempFilePath, newData);
            await Task.Run(() => {
                if (File.Exists(filePath)) {
                    File.Replace(tempFilePath, filePath, backupFilePath);
                } else {
                    File.Move(tempFilePath, filePath);
                }
            });
        } catch (Exception e) {
            DefaultLogger.Error($"Failed to replace file {filePath}:");
            DefaultLogger.WriteException(e);
        }
    }

    /// <summary>
    /// Substrings that mark the frames CleanStacktrace drops; '---' catches the separator lines
    /// that appear between rethrow and async boundaries.
    /// </summary>
    private static readonly string[] ExcludeExceptionLines = [
        "Reflection", 
        "System.RuntimeMethodHandle", 
        "System.Runtime.ExceptionServices", 
        "System.Runtime.CompilerServices", 
        "---",
        "System.Threading.",
    ];
    
    /// <summary>
    /// Drops blank lines and lines containing any ExcludeExceptionLines entry, strips IL offsets
    /// with their location suffix, async 'd__N.MoveNext' fragments and every 'System.' prefix, then
    /// rewrites '+&lt;Name&gt;' as '.Name'. Example: ' at Foo+&lt;Bar&gt;d__3.MoveNext () [0x00012]
    /// in &lt;abc&gt;:0' becomes ' at Foo.Bar () '. A null or whitespace input returns an empty
    /// string.
    /// </summary>
    public static string CleanStacktrace(string stackTrace)
    {
        if (string.IsNullOrWhiteSpace(stackTrace)) {
            return string.Empty;
        }
        
        // we use a shared github template for both AMP and AMPInstanceManager, so
        // normalise Win32 to Platform here.
        stackTrace = stackTrace.Replace("Win32", "Platform");

        
        // Splitting uses Environment.NewLine, so a trace with other line endings stays a single
        // line and is filtered as one.
        var lines = stackTrace.Split([Environment.NewLine], StringSplitOptions.None);
        var cleanedLines = lines
            .Where(l => !ExcludeExceptionLines.Any(e => l.Contains(e)) && !string.IsNullOrWhiteSpace(l))
            .Select(l => l.RegexReplace(@"\[0x\w+\] in <\w+>:\d+$|d__\d+.MoveNext|System\.|\[0x\w+\] in .+$", "").RegexReplace(@"\+<(\w+)\>", ".$1"))
            .ToArray();
        
        var cleanedStackTrace = string.Join(Environment.NewLine, cleanedLines);
        
        return cleanedStackTrace;
    }
    
    /// <summary>
    /// Wraps the text in an OSC 8 terminal hyperlink: ESC ]8;; then the url and BEL, the visible
    /// caption (the url when caption is null), then an empty ESC ]8;; BEL that closes the link.
    /// </summary>
    public static string TerminalURL(string url, string? caption = null)
    {
        // Escape sequences are emitted only when the terminal supports links; otherwise only the
        // plain text is returned.
        if (TerminalSupportsHyperlinks.Value) {
            return $"\u001b]8;;{url}\u0007{caption ?? url}\u001b]8;;\u0007";
        }
        
        return caption ?? url;
    }
    
    /// <summary>
    /// Result of CreateZipArchiveAsync: output size in bytes, the lowercase SHA-1 hex of the
    /// archive file when requested (null otherwise), the input bytes counted during progress
    /// reporting, and the full paths of files that were left out.
    /// </summary>
    public sealed class ZipArchiveCreationResult
    {
        public long CompressedSizeBytes { get; set; }
        public string? HashSHA1 { get; set; }
        public long BytesProcessed { get; set; }
        public List<string> SkippedFiles { get; set; } = new();
    }

    /// <summary>
    /// 1 MiB, used both as the FileStream buffer and as the copy buffer for each archived file.
    /// </summary>
    const int ArchiveBufferSize = 1024 * 1024;

    static readonly CachedValue<bool> TerminalSupportsHyperlinks = new(()
        // a bit of a hack: either procfs is present (Linux), or the terminal
        // is likely a modern version of windows terminal.
        => Directory.Exists($"/proc/{Environment.ProcessId}") || Environment.GetEnvironmentVariable("WT_SESSION") != null
        );

    /// <summary>
    /// Case-insensitive set used by the default compression chooser: files with these extensions
    /// are stored without compression, so '.PNG' and '.png' both match.
    /// </summary>
    static readonly HashSet<string> PreCompressedArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".jar", // compressed archive formats
        ".gz", ".bz2", ".xz", ".7z", ".rar", // other archive formats too
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".avif", // compressed image files
        ".mp3", ".mp4", ".mkv", ".avi", ".mov", ".ogg", ".flac", ".aac" // compressed audio/video files
    };

    /// <summary>
    /// Writes files into a new zip at outputPath, naming each entry by its path relative to
    /// rootDirectory with forward slashes. With computeSha1 the output passes through a
    /// CryptoStream, so the hash covers exactly the bytes of the archive file. Files that vanish or
    /// cannot be opened are logged, listed in SkippedFiles and left out. Cancellation through the
    /// token or task.CancelPending throws OperationCanceledException to the caller; totalInputBytes
    /// is only used for progress and ETA.
    /// </summary>
    public static async Task<ZipArchiveCreationResult> CreateZipArchiveAsync(
        string outputPath,
        DirectoryInfo rootDirectory,
        IEnumerable<FileInfo> files,
        long totalInputBytes,
        CompressionLevel defaultCompressionLevel = CompressionLevel.Optimal,
        Func<FileInfo, CompressionLevel>? getEntryCompressionLevel = null,
        Func<FileInfo, ZipArchiveEntry, Task>? configureEntryAsync = null,
        Func<ZipArchive, Task>? finalizeArchiveAsync = null,
        RunningTask? task = null,
        CancellationToken cancellationToken = default,
        bool computeSha1 = false
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        ArgumentNullException.ThrowIfNull(rootDirectory);
        ArgumentNullException.ThrowIfNull(files);

        var outputDirectory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(outputDirectory) && !Directory.Exists(outputDirectory)) {
            Directory.CreateDirectory(outputDirectory);
        }

        // Default chooser: stored for extensions in PreCompressedArchiveExtensions,
        // defaultCompressionLevel for the rest; a caller-supplied function replaces it entirely.
        getEntryCompressionLevel ??= f => PreCompressedArchiveExtensions.Contains(f.Extension)
                                 ? CompressionLevel.NoCompression : defaultCompressionLevel;

        long bytesWritten = 0;
        var startTime = DateTime.UtcNow;
        var lastProgressUpdate = DateTime.MinValue;

        // Called before each file and after each read, so both cancellation sources stop the copy
        // within one buffer.
        void ThrowIfStoppedOrCancelled()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (task?.CancelPending ?? false) {
                throw new OperationCanceledException();
            }
        }
        
        // Without a task or a positive totalInputBytes it returns before doing anything; otherwise
        // it adds bytesTransferred to the running total and updates the task at most once per
        // second unless force is set. The percent is clamped to 0–100; e.g. 250 MiB of 1000 MiB
        // gives 25. When the percent is unchanged, PushUpdates still sends the new Speed text.
        void reportProgress(long bytesTransferred, bool force = false)
        {
            if (task is null || totalInputBytes <= 0) {
                return;
            }

            bytesWritten += bytesTransferred;

            var now = DateTime.UtcNow;
            if (!force && (now - lastProgressUpdate).TotalSeconds < 1) {
                return;
            }

            lastProgressUpdate = now;

            var elapsed = now - startTime;
            // Skips the update when no time has passed or the speed is not a positive finite
            // number, which keeps the ETA division and the TimeSpan below in range.
            if (elapsed.TotalSeconds <= 0) {
                return;
            }

            var bytesPerSecond = bytesWritten / elapsed.TotalSeconds;
            if (double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond) || bytesPerSecond <= 0) {
                return;
            }

            var remainingBytes = Math.Max(0L, totalInputBytes - bytesWritten);
            var estRemainingTime = remainingBytes / bytesPerSecond;
            var downloadSpeed = GetFriendlyFileSize(bytesPerSecond, 2) + "/sec";
            var eta = new TimeSpan(0, 0, (int)estRemainingTime);

            var progressPercent = Math.Max(0, Math.Min((int)((float)bytesWritten / totalInputBytes * 100.0), 100));
            task.Speed = $"ETA {eta} @{downloadSpeed} - {GetFriendlyFileSize(bytesWritten, 2)} / {GetFriendlyFileSize(totalInputBytes, 2)}";
            if (progressPercent != task.ProgressPercent) {
                task.ProgressPercent = progressPercent;
            } else {
                // even if the progress percent hasn't changed, still send ping to keep
                // the task alive, since the client will otherwise assume the task has stalled
                // in the web browser downloading an asset.
                task.PushUpdates(true);
            }
        }

        // Stream chain: ZipArchive writes into the optional hashing CryptoStream, which writes
        // into the file. Both wrappers use leaveOpen, so disposing the archive below does not
        // close the file before the hash is finalised and the length is read.
        await using var outputFileStream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var sha = computeSha1 ? SHA1.Create() : null;
        await using var hashStream = sha is null ? null : new CryptoStream(outputFileStream, sha, CryptoStreamMode.Write, leaveOpen: true);
        var compressionOutputStream = hashStream ?? (Stream)outputFileStream;
        using var zipArchive = new ZipArchive(compressionOutputStream, ZipArchiveMode.Create, leaveOpen: true);

        var skippedFiles = new List<string>();
    
        foreach (var file in files) {
            ThrowIfStoppedOrCancelled();
            file.Refresh();
            if (!file.Exists) {
                DefaultLogger.Warning($"{file} was in original archive list but no longer exists. Skipping...");
                skippedFiles.Add(file.FullName);
                continue;
            }
            
            // rootPath gets a trailing separator so GetRelativePath treats it as a folder; e.g.
            // root /data and file /data/a/b.txt give 'a/b.txt', while a file directly in /data
            // gives '.', which becomes empty, so the entry is just 'b.txt'.
            var rootPath = !rootDirectory.FullName.EndsWith(Path.DirectorySeparatorChar) ? string.Concat(rootDirectory.FullName, Path.DirectorySeparatorChar) : rootDirectory.FullName;
            var relativeDirectory = Path.GetRelativePath(rootPath, file.DirectoryName ?? rootPath).Replace('\\', '/').Trim('/');
            if (relativeDirectory == ".") {
                relativeDirectory = string.Empty;
            }
            var relativePath = string.IsNullOrEmpty(relativeDirectory) ? file.Name : $"{relativeDirectory}/{file.Name}";

            FileStream sourceStream;
            try {
                // The source is opened before CreateEntry, so a locked or unreadable file is
                // skipped without leaving an empty entry in the archive.
                sourceStream = new FileStream(
                    file.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    ArchiveBufferSize,
                    FileOptions.SequentialScan | FileOptions.Asynchronous
                );
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                DefaultLogger.Warning($"{file} was inaccessible during backup: {ex.Message}. Skipping...");
                skippedFiles.Add(file.FullName);
                continue; // had to skip this file.
            }

            var entry = zipArchive.CreateEntry(relativePath, getEntryCompressionLevel(file));
            // configureEntryAsync runs before the entry stream is opened, while the entry's
            // metadata can still be changed.
            if (configureEntryAsync is not null) {
                await configureEntryAsync(file, entry);
            }

            // In Create mode only one entry may be open at a time; this using is scoped to the
            // loop body, so the entry stream closes before the next CreateEntry.
            await using var entryStream = entry.Open();
            await using (sourceStream) {
                var buffer = new byte[ArchiveBufferSize];
                int bytesRead;

                while ((bytesRead = await sourceStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0) {
                    ThrowIfStoppedOrCancelled();
                    await entryStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    reportProgress(bytesRead);
                }
            }
            
            // A forced report after each file pushes an update even when less than a second has
            // passed.
            reportProgress(0, force: true);
        }
    
        if (finalizeArchiveAsync is not null) {
            await finalizeArchiveAsync(zipArchive);
        }

        // Disposing the archive writes its central directory; the final hash block and the file
        // flush must come after it so the hash and Position cover the whole archive.
        zipArchive.Dispose(); // we need to flush before getting the hash
        if (hashStream is not null) await hashStream.FlushFinalBlockAsync(cancellationToken);

        // flush the underlying file stream to ensure computed hash is completed + length is correct
        await outputFileStream.FlushAsync(cancellationToken);

        // Position equals the file length because the file was created empty and written
        // sequentially.
        return new ZipArchiveCreationResult {
            CompressedSizeBytes = outputFileStream.Position,
            HashSHA1 = sha?.Hash is { } ? Convert.ToHexString(sha.Hash).ToLowerInvariant() : null,
            BytesProcessed = bytesWritten,
            SkippedFiles = skippedFiles
        };
    }
    
    /// <summary>
    /// Retries a DNS lookup of a fixed host every 500 ms until it resolves or timeoutSeconds pass.
    /// Success logs the addresses and the attempt count; reaching the deadline only logs a warning
    /// and returns normally, so callers continue either way. The deadline is checked before each
    /// attempt, so a slow last lookup can run past it.
    /// </summary>
    public static async Task WaitForNetworkAsync(ILogger log, int timeoutSeconds = 30)
    {
        const string cdnHostname = "downloads.example";
        var              deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        int              attempt  = 0;
        
        log.Info($"Checking network connectivity to {cdnHostname} to verify container has internet ...");
        while (DateTime.UtcNow < deadline) {
            attempt++;
            try {
                var addresses = await Dns.GetHostAddressesAsync(cdnHostname); 
                log.Info($"Network connectivity established ({cdnHostname} -> {string.Join<IPAddress>(", ", addresses.AsEnumerable())}) after {attempt} attempt(s).");
                return;
            } catch (Exception ex) {
                log.Debug($"Network check attempt {attempt} failed: {ex.Message}. Retrying...");
                await Task.Delay(500);
            }
        }
        log.Warning($"Network not available after {timeoutSeconds}s — proceeding anyway.");
    }
    
}
