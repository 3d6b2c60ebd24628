/*
 * Minimal platform description that detects only the operating system and CPU architecture, and
 * reports zero or fixed defaults for memory, disk, load and virtualisation. OS and SystemType are
 * computed once, when the object is built.
 */
using System.IO;

namespace ModuleShared;

public class MiniPlatformInfo : IPlatformInfo
{
    public int InstalledRAMMB => 0;
    public string PlatformName => this.OS.ToString();

    public ProcessorInfo CPUInfo { get; } = new ProcessorInfo();
    public SupportedOS OS { get; } = GetOS();
    public Architecture SystemType { get; } = GetArch();
    public VirtualizationType Virtualization => VirtualizationType.None;
    public bool DockerNetworkIsHostMode => false;
    public bool HasMemoryLimit => false;

    public static SupportedOS GetOS()
    {
        if (System.OperatingSystem.IsMacOS()) return SupportedOS.MacOS;
        if (System.OperatingSystem.IsFreeBSD()) return SupportedOS.BSD;
        // Any remaining platform that is not Linux is treated as Windows.
        if (!System.OperatingSystem.IsLinux()) return SupportedOS.Windows;
        try
        {
            // A runtime that reports Linux is still reclassified as macOS or BSD when these marker
            // paths exist; if probing throws, Linux is assumed.
            if (File.Exists("/mach_kernel")) return SupportedOS.MacOS;
            if (Directory.Exists("/compat/linux/") || File.Exists("/etc/freebsd-update.conf")) return SupportedOS.BSD;
        }
        catch
        {
            return SupportedOS.Linux;
        }
        return SupportedOS.Linux;
    }
    
    public static Architecture GetArch()
    {
        try
        {
            var OS = GetOS();
            if (OS == SupportedOS.Linux)
            {
                string d= null;
                // Output from arch on the PATH is preferred. uname -m is the fallback when arch is
                // missing or prints nothing, and it is tried only if /proc/cpuinfo exists.
                string utilPath = Utilities.GetEnvPathContaining("arch");
                if (utilPath != null)
                {
                    d = Utilities.GetUtilityOutput(utilPath, string.Empty);
                }

                if (string.IsNullOrEmpty(d))
                {
                    if (File.Exists("/proc/cpuinfo"))
                    {
                        d = Utilities.GetUtilityOutput("uname", "-m").Trim();
                    }
                }
                
                // Only the exact strings x86_64 and aarch64 are recognised; anything else,
                // including null when neither tool ran, is logged and gives Unknown.
                switch (d)
                {
                    case "x86_64":
                        return Architecture.x86_64;
                    case "aarch64":
                        return Architecture.aarch64;
                    default:
                        Utilities.DefaultLogger.Info($"Arch wasn't recognised - got '{d}'");
                        return Architecture.Unknown;
                }
            }

            // Every system other than Linux is reported as x86_64 without probing.
            return Architecture.x86_64;
        }
        catch
        {
            return Architecture.Unknown;
        }
    }

    public long GetFreeDiskSpaceMB(string baseDirectory = null) => 0;

    public int GetFreeRAMMB()
    {
        return 0;
    }

    public int GetLoadAvg()
    {
        return 0;
    }
    
    public int GetThreadQueueLength()
    {
        return 0;
    }    
}
