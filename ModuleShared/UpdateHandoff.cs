/*
 * Supplies the helpers a tools update hands off through: msiexec argument strings and exit-code
 * checks, detection of replacements deferred to reboot, a version/build comparison that picks the
 * update kind, and small files that carry a requested release stream and an update-request flag.
 * On Linux those files sit in the amp user's home directory. That directory comes from a single
 * cached `getent passwd` lookup, and files written by another user are chowned to amp. On Windows
 * the stream file goes in a directory read from the registry. Most I/O failures return null or
 * false instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ModuleShared
{
    public static class UpdateHandoff
    {
        public const string LastExitCodeFileName = "LastExitCode";

        public const string ToolsUpdateTaskName = @"CaldaNix\AMP Tools Update";

        // Linux tools-update request flag, stamped into the amp user's home directory.
        public const string ToolsUpdateFlagFileName = ".amp-tools-update-requested";
        public const string ToolsUpdateStreamFileName = ".amp-tools-update-stream"; // Linux; Windows keeps the stream in the AMP-owned datastore directory

        public const string ADSAppModuleName = "ADSModule";

        public const string HandoffLogFileName = "UpdateHandoff.log";

        public const string NoRestartManager = "MSIRESTARTMANAGERCONTROL=Disable";
        public const string LinuxAMPUserName = "amp";

        public static bool IsMsiSuccess(int exitCode)
        {
            switch (exitCode) {
                case 0:    // success
                case 1641: // success; reboot initiated
                case 3010: // success; reboot required
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true only when both lengths are known and equal and the write times are either
        /// both missing or equal, meaning the file looks unchanged. Example: before 1000 bytes at
        /// 10:00 and after 1000 bytes at 10:00 gives true; after 1200 bytes gives false; an unknown
        /// length on either side gives false.
        /// </summary>
        public static bool NeedsForcedOverwrite(long? beforeLength, DateTime? beforeWriteUtc, long? afterLength, DateTime? afterWriteUtc)
        {
            if (beforeLength == null || afterLength == null) return false;
            if (beforeLength != afterLength) return false;
            if ((beforeWriteUtc == null) != (afterWriteUtc == null)) return false;
            return beforeWriteUtc == null || beforeWriteUtc.Value == afterWriteUtc.Value;
        }

        /// <summary>
        /// Unlike InstallArguments, this adds REINSTALL=ALL with an 'a' in REINSTALLMODE, so
        /// Windows Installer rewrites every file regardless of version. Both strings run quietly,
        /// suppress reboots, disable the restart manager and write a verbose log.
        /// </summary>
        public static string ForcedReinstallArguments(string msiPath, string logPath)
            => $"/i \"{msiPath}\" REINSTALL=ALL REINSTALLMODE=amus {NoRestartManager} /qn /norestart /l*v \"{logPath}\"";

        public static string InstallArguments(string msiPath, string logPath)
            => $"/i \"{msiPath}\" {NoRestartManager} /qn /norestart /l*v \"{logPath}\"";

        /// <summary>
        /// Uses a case-insensitive suffix match, so a pending entry such as "\??\C:\Tools\x.exe"
        /// matches the target "C:\Tools\x.exe". Empty and null entries never match.
        /// </summary>
        public static bool ReplacementDeferredToReboot(string targetPath, string[] pendingRenameEntries)
        {
            if (string.IsNullOrWhiteSpace(targetPath) || pendingRenameEntries == null) return false;
            foreach (var entry in pendingRenameEntries) {
                if (entry != null && entry.EndsWith(targetPath, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        [SupportedOSPlatform("windows")]
        public static bool ReplacementDeferredToReboot(string targetPath)
        {
            // A missing value, or one that is not a multi-string, casts to null, and the overload
            // then answers false; any registry exception also gives false.
            try {
                var pending = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager",
                    "PendingFileRenameOperations",
                    null) as string[];
                return ReplacementDeferredToReboot(targetPath, pending);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// The release stream the tools follow, as read by GetToolsUpdateStream.
        /// </summary>
        public static string ToolsReleaseStream { get; set; }

        public static readonly Version MinimumToolsVersionForHandoff = new Version(2, 8, 0, 6);

        public enum ToolsUpdateDecision { UpToDate, VersionUpgrade, BuildRefresh, StreamSwitch }

        /// <summary>
        /// The order of checks matters. A stream switch wins outright, an unknown latest version
        /// means up to date, and an unknown current version means upgrade. Builds are compared only
        /// when the versions are equal, trimmed and case-insensitively, and a blank build on either
        /// side counts as up to date. Example: equal versions with "abc " and "ABC" give UpToDate,
        /// while "abc" and "abd" give BuildRefresh.
        /// </summary>
        public static ToolsUpdateDecision DecideToolsUpdate(Version currentVersion, string currentBuild, Version latestVersion, string latestBuild, bool switchingStream)
        {
            if (switchingStream) return ToolsUpdateDecision.StreamSwitch;
            if (latestVersion == null) return ToolsUpdateDecision.UpToDate;
            if (currentVersion == null) return ToolsUpdateDecision.VersionUpgrade;
            if (currentVersion < latestVersion) return ToolsUpdateDecision.VersionUpgrade;
            if (currentVersion > latestVersion) return ToolsUpdateDecision.UpToDate;
            if (string.IsNullOrWhiteSpace(currentBuild) || string.IsNullOrWhiteSpace(latestBuild))
                return ToolsUpdateDecision.UpToDate;
            return currentBuild.Trim().Equals(latestBuild.Trim(), StringComparison.OrdinalIgnoreCase)
                ? ToolsUpdateDecision.UpToDate
                : ToolsUpdateDecision.BuildRefresh;
        }

        /// <summary>
        /// Returns false only on Linux when the linger directory exists and holds no file named
        /// after the current user. Non-Linux systems, a missing directory and any error all give
        /// true.
        /// </summary>
        public static bool UserLingerEnabled()
        {
            if (!OperatingSystem.IsLinux()) return true;
            try {
                if (!Directory.Exists("/var/lib/systemd/linger")) return true; // feature absent or undeterminable
                return File.Exists(Path.Combine("/var/lib/systemd/linger", Environment.UserName));
            } catch {
                return true;
            }
        }

        private const string WindowsInstanceManagerKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\CaldaNix\AMP\InstanceManager";
        [SupportedOSPlatform("windows")]
        private static string WindowsDatastoreDirectory
            => Registry.GetValue(WindowsInstanceManagerKey, "InstanceStore", null) as string;

        /// <summary>
        /// On Windows a missing registry value yields null, and StreamPathFor turns that into a
        /// null path.
        /// </summary>
        public static string ToolsUpdateStreamDirectory
            => OperatingSystem.IsWindows() ? WindowsDatastoreDirectory : AMPUserHomeDirectory;

        public static string ToolsUpdateStreamPath => StreamPathFor(null);

        /// <summary>
        /// An explicit directory overrides the default one, and a blank directory gives a null path
        /// rather than a bare file name.
        /// </summary>
        private static string StreamPathFor(string storeDirectory)
        {
            var dir = storeDirectory ?? ToolsUpdateStreamDirectory;
            return string.IsNullOrWhiteSpace(dir) ? null : Path.Combine(dir, ToolsUpdateStreamFileName);
        }

        public static string GetToolsUpdateStream(string storeDirectory = null)
        {
            try {
                var p = StreamPathFor(storeDirectory);
                if (p == null || !File.Exists(p)) return null;
                var v = File.ReadAllText(p).Trim();
                // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers with no
                // named member. The canonical member name is returned, and a missing file, an
                // unknown value or any error gives null.
                return Enum.TryParse<AMPReleaseStreams>(v, true, out var s) && Enum.IsDefined(s) ? s.ToString() : null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Records the release stream the next tools update should come from.
        /// Returns false if it cannot be written.
        /// </summary>
        public static bool SetToolsUpdateStream(string releaseStream, string storeDirectory = null)
        {
            // The stream is validated before anything touches disk, and its canonical name is
            // written so GetToolsUpdateStream can read it back.
            if (!Enum.TryParse<AMPReleaseStreams>(releaseStream, true, out var stream) || !Enum.IsDefined(stream))
                return false;
            try {
                var p = StreamPathFor(storeDirectory);
                if (p == null) return false;
                File.WriteAllText(p, stream.ToString());
                // Ownership changes only for the default location; a caller-supplied directory
                // keeps whatever owner the write produced.
                if (storeDirectory == null) GiveToAMPUser(p);
                return true;
            } catch {
                return false;
            }
        }

        // Returns false if the flag cannot be written (e.g. the home directory cannot be located).
        public static bool RequestToolsUpdate(string homeDirectory = null)
        {
            try {
                var p = homeDirectory == null
                    ? ToolsUpdateFlagPath
                    : Path.Combine(homeDirectory, ToolsUpdateFlagFileName);
                // The flag's content is the UTC request time in round-trip format.
                File.WriteAllText(p, DateTime.UtcNow.ToString("O"));
                if (homeDirectory == null) GiveToAMPUser(p);
                return true;
            } catch {
                return false;
            }
        }

        public static string ToolsUpdateFlagPath
            => Path.Combine(AMPUserHomeDirectory, ToolsUpdateFlagFileName);

        /// <summary>
        /// Falls back to the current user's profile when no amp user is found, which is always the
        /// case off Linux.
        /// </summary>
        public static string AMPUserHomeDirectory
            => AMPUser?.Home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        private static (string Home, uint Uid, uint Gid)? ampUser;
        /// <summary>
        /// This is kept apart from ampUser because a null lookup result is itself cached, so a
        /// failed lookup is not retried.
        /// </summary>
        private static bool ampUserResolved;

        private static (string Home, uint Uid, uint Gid)? AMPUser
        {
            get
            {
                if (!ampUserResolved) {
                    ampUser = LookupAMPUser();
                    ampUserResolved = true;
                }
                return ampUser;
            }
        }

        /// <summary>
        /// Reads the first output line before waiting, so the child cannot block on a full pipe. A
        /// timeout after 5 seconds or a non-zero exit, for example when no amp user exists, yields
        /// null.
        /// </summary>
        private static (string Home, uint Uid, uint Gid)? LookupAMPUser()
        {
            if (!OperatingSystem.IsLinux()) return null;
            try {
                var psi = new System.Diagnostics.ProcessStartInfo("getent", "passwd amp") {
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p == null) return null;
                var line = p.StandardOutput.ReadLine();
                if (!p.WaitForExit(5000) || p.ExitCode != 0) return null;
                return ParsePasswdEntry(line);
            } catch {
                return null;
            }
        }

        /// <summary>Parses one passwd line (name:passwd:uid:gid:gecos:home:shell); null if malformed.</summary>
        public static (string Home, uint Uid, uint Gid)? ParsePasswdEntry(string entry)
        {
            // Example: "amp:x:1001:1001::/home/amp:/bin/bash" gives ("/home/amp", 1001, 1001).
            // Fewer than seven fields, a blank home or non-numeric ids give null.
            if (string.IsNullOrWhiteSpace(entry)) return null;
            var parts = entry.Split(':');
            if (parts.Length < 7 || string.IsNullOrWhiteSpace(parts[5])) return null;
            if (!uint.TryParse(parts[2], out var uid) || !uint.TryParse(parts[3], out var gid)) return null;
            return (parts[5].Trim(), uid, gid);
        }

        /// <summary>
        /// The return value is ignored by its only caller.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int chown(string path, uint owner, uint group);

        private static void GiveToAMPUser(string path)
        {
            if (!OperatingSystem.IsLinux()) return;
            // Files written by the amp user already belong to it.
            if (string.Equals(Environment.UserName, LinuxAMPUserName, StringComparison.Ordinal)) return;
            // The pattern matches only a non-null tuple, binding its uid and gid, and an
            // unresolved amp user skips the change. Exceptions from the native call are swallowed.
            if (AMPUser is not (_, var uid, var gid)) return;
            try { chown(path, uid, gid); } catch { /* best effort */ }
        }
    }
}
