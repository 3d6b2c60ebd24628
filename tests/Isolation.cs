using System.Diagnostics;
using System.Runtime.CompilerServices;

/// <summary>
/// Runs a test again as root in a private network and mount namespace over a copy of /etc, so what
/// it changes there (firewall rules, users, files) is never this machine's.
/// </summary>
public static class Isolation
{
    private const string Inside = "TEST_ISOLATED";

    /// <summary>
    /// Inside the namespace this returns null and the test goes on. Outside it runs the test there,
    /// after the setup commands made from the copy's folder, asserts that it passed and returns
    /// that folder.
    /// </summary>
    public static async Task<string?> RunAsync(Type tests, Func<string, string> setup, [CallerMemberName] string test = "")
    {
        if (Environment.GetEnvironmentVariable(Inside) == "1")
            return null;
        var root = Directory.CreateTempSubdirectory("isolated").FullName;
        Process.Start("cp", ["-a", "/etc", root]).WaitForExit();
        var run = new ProcessStartInfo("unshare", ["-n", "-m", "sh", "-c",
            $"mount --bind {root}/etc /etc && ip link set lo up && {setup(root)} && " +
            $"exec dotnet test {tests.Assembly.Location} --filter FullyQualifiedName={tests.FullName}.{test}"])
        { RedirectStandardOutput = true, Environment = { [Inside] = "1" } };
        using var inner = Process.Start(run)!;
        string report = await inner.StandardOutput.ReadToEndAsync();
        await inner.WaitForExitAsync();
        Assert.True(inner.ExitCode == 0 && report.Contains("Passed!"), report);
        return root;
    }
}
