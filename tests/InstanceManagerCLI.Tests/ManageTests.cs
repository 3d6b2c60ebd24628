/*
 * Covers making, changing and removing instances. Most cases go through the CLI: licence checks,
 * typed confirmation on delete, login reset, reconfigure and rebind, upgrade, validation, stream
 * switching and licence files. LocalInstanceManagerTests instead calls LocalInstanceManager in the
 * test process to follow a create, reconfigure and remove cycle and its reported stages. Instances
 * come from Attach except in that class, which builds them from the Mainline and Continuous caches
 * CliRun prepared. Every licence key the tests supply is answered with "This licence key does not
 * exist.", so no case reaches a licensed instance.
 */
using InstanceManagerPlugin;
using ModuleShared;

namespace InstanceManagerCLI.Tests;

public class CreateTests : CliRun
{
    [Fact]
    public void CreateChecksTheKeyAndStopsAtTheRefusingLicenceServer()
    {
        // not-a-key fails the key format check; the second call skips the network test and passes
        // a well-formed random GUID, which is refused at the licence check instead.
        var badKey = Run("CreateInstance", "Minecraft", Name, "127.0.0.1", Port.ToString(), "not-a-key", "admin", "pw");
        var refused = Run("--skip-net-test", "CreateInstance", "Minecraft", Name, "127.0.0.1", Port.ToString(), Guid.NewGuid().ToString(), "admin", "pw");

        Assert.Contains("not-a-key is not a valid licence key.", badKey.Output);
        Assert.Contains("This licence key does not exist.", refused.Output);
        // No instances.json in the data store means the refused create registered nothing.
        Assert.False(File.Exists(Path.Combine(Home, ".ampdata", "instances.json")));
        Assert.Contains("This licence key does not exist.", Run("--advanced", "GetLicenceInfo", Guid.NewGuid().ToString()).Output);
    }
}

/// <summary>
/// The instance manager itself, in this process, with HOME pointed at a temporary directory.
/// </summary>
public class LocalInstanceManagerTests : CliRun
{
    private LocalInstanceManager Manager()
    {
        // Set before each construction so the manager works under this test's home; the change is
        // process-wide and never undone.
        Environment.SetEnvironmentVariable("HOME", Home);
        var log = new ConsoleLogger(SupportedOS.Linux);
        return new LocalInstanceManager(log, log, new MiniPlatformInfo(), new NullRunningTasksManager(), new EmbeddedFeatureManager(null), null, null);
    }

    [Fact]
    public async Task CreateBuildsTheDirectoryFromTheCacheReconfigureRewritesItAndRemoveDeletesIt()
    {
        var manager = Manager();
        var stages = new List<CreateInstanceStage>();
        // Records every NextStage in order so the whole sequence can be compared after the create.
        manager.CreateInstanceStateChanged += (_, e) => stages.Add(e.NextStage);
        var instance = new LocalAMPInstance { Module = "Minecraft", InstanceName = Name, IP = "127.0.0.1", Port = Port, ReleaseStream = AMPReleaseStreams.Continuous,
            ProvisionUsername = "admin", ProvisionPassword = "pw", DeploymentArgs = new() { ["Minecraft.Game.TCPPort"] = "25565" } };

        Assert.True((await manager.CreateInstance(instance)).Status);

        Assert.Equal([CreateInstanceStage.BuildingEnvironment, CreateInstanceStage.Configuring, CreateInstanceStage.DownloadingAMP, CreateInstanceStage.Unpacking,
            CreateInstanceStage.VerifyConfiguration, CreateInstanceStage.Finished], stages);
        var conf = File.ReadAllText(Path.Combine(instance.Path, "AMPConfig.conf"));
        Assert.Contains($"Webserver.Port={Port}", conf);
        Assert.Contains("Login.ResetUsername=admin", conf);
        Assert.Contains("Minecraft.Game.TCPPort=25565", conf);
        Assert.True(File.Exists(Path.Combine(instance.Path, "ampinstance")));
        // Checked through a new manager on the same home, so the registration must have been
        // written out, not just kept in this manager's memory.
        Assert.Equal(new Version(2, 6, 0, 0), Assert.Single(Manager().Instances).AMPVersion);

        // Same name as the instance just made, so the create is refused.
        Assert.False((await manager.CreateInstance(new LocalAMPInstance { InstanceName = Name, Module = "Minecraft" })).Status);
        // A name that starts with a digit is refused.
        Assert.False((await manager.CreateInstance(new LocalAMPInstance { InstanceName = "1bad-name", Module = "Minecraft" })).Status);
        stages.Clear();
        // Only Mainline and Continuous caches exist in this home, so Preview fails with a reason
        // naming the local cache; stages was cleared first so its last entry belongs to this
        // attempt and must be Failed.
        Assert.Contains("local cache", (await manager.CreateInstance(new LocalAMPInstance { InstanceName = "Other", Module = "Minecraft", ReleaseStream = AMPReleaseStreams.Preview })).Reason);
        Assert.Equal(CreateInstanceStage.Failed, stages.Last());

        instance.Port = Port + 1;
        // Reconfigure takes the changed object and rewrites Webserver.Port in the existing config,
        // e.g. Port 25000 becomes 25001.
        Assert.True((await manager.ReconfigureInstance(instance)).Status);
        Assert.Contains($"Webserver.Port={Port + 1}", File.ReadAllText(Path.Combine(instance.Path, "AMPConfig.conf")));
        // Removal goes by the InstanceID the create assigned, deletes the directory and drops the
        // registration, as the fresh manager's empty list shows.
        Assert.True(await manager.RemoveInstance(instance.InstanceID));
        Assert.False(Directory.Exists(instance.Path));
        Assert.Empty(Manager().Instances);
    }
}

public class DeleteAndLoginTests : CliRun
{
    [Fact]
    public void DeleteNeedsTheNameTypedAndResetLoginWritesTheNewLogin()
    {
        Attach();

        Assert.Equal(0, Run("ResetLogin", Name, "bob", "secret").Code);
        Assert.Equal("bob", Config()["Login.ResetUsername"]);

        // Exit code 90 when the typed line is not the instance name, and the directory is left in
        // place.
        Assert.Equal(90, RunWithInput("wrong", "DeleteInstance", Name).Code);
        Assert.True(Directory.Exists(InstanceDir));
        Assert.Equal(0, RunWithInput(Name, "DeleteInstance", Name).Code);
        Assert.False(Directory.Exists(InstanceDir));
        Assert.Contains("No instances to show.", Run("table").Output);
    }
}

public class ReconfigureTests : CliRun
{
    [Fact]
    public void SettingsAndBindingsChangeInTheInstanceConfig()
    {
        Attach();

        // The value is given as base64: plus the encoded text, and the plain 27020 is what ends up
        // in the config.
        Run("reconfigure", Name, "+Minecraft.Game.UDPPort", "base64:" + Convert.ToBase64String("27020"u8));
        Run("RebindInstance", Name, "127.0.0.2", (Port + 5).ToString());
        Attach(name: Name + "-2");
        // Name-* matches only the second instance, since Name itself has no -suffix; in its config
        // TCPPort given as 25565 is stored as 25566 and @20 as 20.
        Run("--advanced", "ReconfigureMultiple", Name + "-*", "+Minecraft.Game.TCPPort", "25565", "+Minecraft.Limits.MaxPlayers", "@20");
        var values = Path.Combine(Home, "values.txt");
        File.WriteAllLines(values, ["hello"]);
        // The setting's value is read from the file, here the single line hello.
        Run("--advanced", "HandoutSettingsFromFile", Name, "Minecraft.Meta.Motd", values);

        var config = Config();
        Assert.Equal(("27020", "127.0.0.2", (Port + 5).ToString(), "hello"),
            (config["Minecraft.Game.UDPPort"], config["Webserver.IP"], config["Webserver.Port"], config["Minecraft.Meta.Motd"]));
        var second = Config(Name + "-2");
        Assert.Equal(("25566", "20"), (second["Minecraft.Game.TCPPort"], second["Minecraft.Limits.MaxPlayers"]));
        // Ports below 1024 are refused with a message.
        Assert.Contains("Ports lower than 1024 may not be used", Run("RebindInstance", Name, "127.0.0.1", "80").Output);
    }
}

public class UpgradeTests : CliRun
{
    [Fact]
    public void UpgradeValidateAndSwitchUseTheCachedProgram()
    {
        Attach();

        // upgrade takes the program from the Mainline cache the instance is on, so its version
        // stays 2.5.0.0.
        Assert.Equal(0, Run("upgrade", Name).Code);
        Assert.Contains("AMP Version        │ 2.5.0.0", Run("info", Name).Output);
        Assert.Equal(0, Run("ValidateInstance", Name).Code);
        // Changing version and deleting ampinstance makes ValidateInstance exit 255 and list both
        // files, tagging ampinstance with M and version with D.
        File.AppendAllText(Path.Combine(InstanceDir, "version"), "changed");
        File.Delete(Path.Combine(InstanceDir, "ampinstance"));
        var validate = Run("ValidateInstance", Name);
        Assert.Equal(0xFF, validate.Code);
        Assert.Contains("M: ampinstance", validate.Output);
        Assert.Contains("D: version", validate.Output);

        Assert.Equal(0, Run("--advanced", "switchall", "Continuous").Code);
        Assert.Contains("AMP Version        │ 2.6.0.0", Run("info", Name).Output);
        // Switching to the stream with the lower cached version exits -1, which the OS reports as
        // 255, so both sides are compared by their low byte; the extra true lets the switch go
        // through.
        Assert.Equal(-1 & 0xFF, Run("--advanced", "switchall", "Mainline").Code & 0xFF);
        Assert.Equal(0, Run("--advanced", "switchall", "Mainline", "true").Code);
        Assert.Contains("Release Stream     │ Mainline", Run("info", Name).Output);
    }

    [Fact]
    public void UpgradeWaitingActsOnTheExitCodeTheInstanceLeft()
    {
        Attach();
        // LastExitCode is left in the instance directory; UpgradeWaiting reads it, deletes it and,
        // for this value, leaves the instance running.
        File.WriteAllText(Path.Combine(InstanceDir, "LastExitCode"), (0x100).ToString());

        Assert.Equal(0, Run("--advanced", "UpgradeWaiting", Name, "999999").Code);

        Assert.Contains("Running            │ Yes", Run("info", Name).Output);
        Assert.False(File.Exists(Path.Combine(InstanceDir, "LastExitCode")));
    }
}

public class LicenceTests : CliRun
{
    [Fact]
    public void ReactivationIsRefusedAndDeactivationRemovesTheLicenceFiles()
    {
        Attach();
        var licences = Directory.CreateDirectory(Path.Combine(InstanceDir, "Licences", "AMP")).FullName;
        // A licence file is planted so that deactivation has something to remove.
        File.WriteAllText(Path.Combine(licences, "instance.lic"), "licence");

        Assert.Contains("This licence key does not exist.", Run("--advanced", "ReactivateInstance", Name, Guid.NewGuid().ToString()).Output);
        Assert.Contains("This licence key does not exist.", Run("--advanced", "reactivateall", Guid.NewGuid().ToString()).Output);
        // The refused keys are never written to the instance config.
        Assert.False(Config().ContainsKey("Licence.Key"));
        Run("--advanced", "DeactivateInstance", Name);

        Assert.Empty(Directory.GetFiles(licences));
    }
}
