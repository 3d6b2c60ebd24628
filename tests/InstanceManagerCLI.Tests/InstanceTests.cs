/*
 * Drives the CLI end to end against attached instances. It checks the list, info and table views,
 * and repair of an instance directory found in the data store. It also runs a start/restart/stop
 * cycle under tmux, confirmed through the instance's web port, its port report and its log files.
 */
namespace InstanceManagerCLI.Tests;

public class ListTests : CliRun
{
    [Fact]
    public void AttachedInstancesAreListedShownAndTabulated()
    {
        Attach();

        var list = Run("list");
        var info = Run("info", Name);
        var table = Run("table");

        Assert.Contains($"Instance Name      │ {Name}", list.Output);
        Assert.Contains("Release Stream     │ Mainline", info.Output);
        Assert.Contains($"http://127.0.0.1:{Port}/", info.Output);
        Assert.Contains($"│ Minecraft  │ 127.0.0.1       │ {Port} │", table.Output);
        // Exit code 10 is what info returns for a name that is not registered.
        Assert.Equal(10, Run("info", "Nobody").Code);
        // Attaching the same directory a second time is refused with a message rather than
        // registering it twice.
        Assert.Contains("is already registered", Run("AttachInstance", InstanceDir).Output);
    }

    [Fact]
    public void RepairAttachesTheInstanceDirectoriesOfTheDataStore()
    {
        // The directory is made under .ampdata/instances and never attached, so only repair can
        // make it appear in list.
        var dir = Directory.CreateDirectory(Path.Combine(Home, ".ampdata", "instances", Name)).FullName;
        File.WriteAllText(Path.Combine(dir, "AMPConfig.conf"), $"Meta.InstanceName={Name}\nMeta.Module=Minecraft\n");

        Assert.Equal(0, Run("--advanced", "repair").Code);
        Assert.Contains($"Instance Name      │ {Name}", Run("list").Output);
    }
}

public class StartStopTests : CliRun
{
    [Fact]
    public void StartRunsTheInstanceInTmuxAndStopEndsIt()
    {
        Attach(settings: "Minecraft.Game.UDPPort=27015");

        Assert.Equal(0, Run("start", Name).Code);

        // tmux has-session exits 0 only when the exact session AMP_<name> exists.
        var session = System.Diagnostics.Process.Start("tmux", ["has-session", "-t", "=AMP_" + Name])!;
        session.WaitForExit();
        Assert.Equal(0, session.ExitCode);
        Assert.Contains("is running", new HttpClient().GetStringAsync($"http://127.0.0.1:{Port}/").Result);
        var ports = Run("ports", Name).Output;
        Assert.Contains($"LISTENING\t{Port}\tTCP\t(Core.Webserver.Port)", ports);
        // UDP 27015 is configured but nothing listens on it, so it shows as CLOSED; the three
        // spaces pad CLOSED to the width of LISTENING.
        Assert.Contains("CLOSED   \t27015\tUDP\t(Minecraft.Game.UDPPort)", ports);
        Assert.Contains("is already running", Run("start", Name).Output);

        Assert.Equal(0, Run("restart", Name).Code);
        Assert.Equal(0, Run("stop", Name).Code);
        Assert.Contains("Running            │ No", Run("info", Name).Output);
        // Stop is confirmed by the shutdown line the instance wrote to any file under AMP_Logs.
        Assert.Contains(Directory.GetFiles(Path.Combine(InstanceDir, "AMP_Logs")), f => File.ReadAllText(f).Contains("Shutting down"));
    }
}
