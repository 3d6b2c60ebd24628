/*
 * Tests SystemUserManagerPlugin loaded into the example Host beside ProductStockCheckerModule,
 * taking the IUserManager it registers from the IFeatureManager in the Unity container.
 * UserListTests only reads this machine's account files. UserChangeTests creates and removes a
 * real account, so it first reruns itself through Isolation.RunAsync and does the changes only in
 * the inner run.
 */
using ModuleShared;
using PluginHost;
using Unity;

namespace SystemUserManagerPlugin.Tests;

public class UserListTests
{
    /// <summary>
    /// Reads this machine's /etc/passwd and /etc/group through the manager the plug-in registers.
    /// </summary>
    [Fact]
    public async Task ThePluginRegistersAManagerThatListsUsersAndGroups()
    {
        var host = new Host(Directory.CreateTempSubdirectory("users").FullName, TextWriter.Null);
        await host.LoadAsync("ProductStockCheckerModule", "SystemUserManagerPlugin");

        var manager = host.Container.Resolve<IFeatureManager>().RequestFeature<IUserManager>();
        var root = manager.GetUser("root");
        // On Linux root always has user id 0.
        Assert.Equal(("root", "0"), (root.Username, root.UserID));

        var linux = (LinuxUserManager)manager;
        linux.RefreshGroups();
        // A /etc/group line splits on ':' into name, password, group id and a comma-separated
        // member list, so fields 2 and 3 are compared with the parsed group.
        var expected = File.ReadAllLines("/etc/group").Select(l => l.Split(':')).Last();
        var group = linux.Groups.Single(g => g.Name == expected[0]);
        Assert.Equal((expected[2], expected[3]), (group.GroupId, group.Members));
    }
}

public class UserChangeTests
{
    /// <summary>
    /// Runs itself again as root in a private namespace, over copies of /etc and /home, so
    /// that useradd, chage and userdel change the copies and never this machine's files.
    /// </summary>
    [Fact]
    public async Task CreatesDisablesEnablesAndRemovesAUser()
    {
        // When RunAsync hands back a root folder, this is the outer run: the lambda turns that
        // root into the shell command that bind-mounts its home copy over /home, and only the
        // copied files are checked.
        if (await Isolation.RunAsync(typeof(UserChangeTests), root => $"mkdir -p {root}/home && mount --bind {root}/home /home") is { } root)
        {
            // passwd- holds the previous copy kept by the user tools, so a name that was created
            // and later removed still appears in one of the two files.
            Assert.Contains("amptest:", File.ReadAllText(Path.Combine(root, "etc", "passwd")) + File.ReadAllText(Path.Combine(root, "etc", "passwd-")));
            Assert.DoesNotContain("amptest:", File.ReadAllText("/etc/passwd"));
            return;
        }

        var host = new Host(Directory.CreateTempSubdirectory("users").FullName, TextWriter.Null);
        await host.LoadAsync("ProductStockCheckerModule", "SystemUserManagerPlugin");
        var manager = host.Container.Resolve<IFeatureManager>().RequestFeature<IUserManager>();
        // The double quotes in FullName test that the comment field gets through to useradd
        // intact.
        var user = new SystemUser { Username = "amptest", FullName = "AMP \"Test\" User" };

        Assert.True(await manager.CreateUser(user));
        Assert.True(Directory.Exists("/home/amptest"));
        Assert.Contains("amptest:x:", File.ReadAllText("/etc/passwd"));
        // A name beginning with "-" must be refused, not handed to the tools where it could read
        // as an option.
        Assert.False(await manager.CreateUser(new SystemUser { Username = "-rf", FullName = "x" }));

        Assert.True(await manager.DisableUser(user));
        // Field 7 of a shadow line is the account expiry day: "0" disables the account, and an
        // empty field means it never expires.
        Assert.Equal("0", Shadow("amptest")[7]);
        Assert.True(await manager.EnableUser(user));
        Assert.Equal("", Shadow("amptest")[7]);

        Assert.True(await manager.RemoveUser(user, DeleteFiles: true));
        Assert.Null(manager.GetUser("amptest"));
        Assert.False(Directory.Exists("/home/amptest"));
    }

    private static string[] Shadow(string name) => File.ReadAllLines("/etc/shadow").Select(l => l.Split(':')).Single(f => f[0] == name);
}
