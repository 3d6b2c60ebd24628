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
        Assert.Equal(("root", "0"), (root.Username, root.UserID));

        var linux = (LinuxUserManager)manager;
        linux.RefreshGroups();
        var expected = File.ReadAllLines("/etc/group").Select(l => l.Split(':')).Last();
        var group = linux.Groups.Single(g => g.Name == expected[0]);
        Assert.Equal((expected[2], expected[3]), (group.GroupId, group.Members));
    }
}
