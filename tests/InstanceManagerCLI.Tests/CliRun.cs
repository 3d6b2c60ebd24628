/*
 * Gives each CLI test class its own temporary home. That home's cache holds a Mainline and a
 * Continuous copy of the instance program, told apart only by their version files. The class then
 * runs the CLI assembly under dotnet with HOME pointed at that directory. Attach writes an
 * instance directory and config and registers it through AttachInstance. Run and RunWithInput
 * return the exit code with stdout and stderr joined, and Config reads an instance's
 * AMPConfig.conf back as key/value pairs. xUnit builds a new object for every test, so each test
 * gets a fresh home, name and port, and Dispose ends the tmux session that test's instance may
 * have started.
 */
using System.Diagnostics;

namespace InstanceManagerCLI.Tests;

/// <summary>
/// Runs ampinstmgr as its own process with HOME in a temporary directory, whose data store holds
/// the instances and whose cache holds the instance program stand-in (stubs/instance).
/// </summary>
public abstract class CliRun : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("imhome").FullName;
    protected readonly string Name = "Game" + Random.Shared.Next(10000, 99999);
    protected readonly int Port = Random.Shared.Next(20000, 32000);
    /// <summary>
    /// The directory Attach uses when no other name is given.
    /// </summary>
    protected string InstanceDir => Path.Combine(Home, "import", Name);
    protected readonly Dictionary<string, string> Env = new();

    protected CliRun()
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "instance"))) stubs = Path.GetDirectoryName(stubs)!;
        foreach (var (stream, version) in new[] { ("Mainline", "2.5.0.0"), ("Continuous", "2.6.0.0") })
        {
            var cache = Directory.CreateDirectory(Path.Combine(Home, ".ampdata", "cache", stream)).FullName;
            File.Copy(Path.Combine(stubs, "stubs", "instance", "ampinstance"), Path.Combine(cache, "ampinstance"));
            File.WriteAllText(Path.Combine(cache, "version"), version);
        }
    }

    public void Dispose()
    {
        // The = prefix makes tmux match the session name exactly, so AMP_Game1234 does not also
        // hit AMP_Game12345; it runs even when no session was started, and tmux then just fails.
        Process.Start("tmux", ["kill-session", "-t", "=AMP_" + Name]).WaitForExit();
    }

    /// <summary>
    /// An instance directory as the instance program leaves it, attached to the data store.
    /// </summary>
    protected void Attach(string module = "Minecraft", string settings = "", string? name = null)
    {
        var dir = Path.Combine(Home, "import", name ?? Name);
        Directory.CreateDirectory(dir);
        // Attached instances always get the Mainline copy of the program.
        File.Copy(Path.Combine(Home, ".ampdata", "cache", "Mainline", "ampinstance"), Path.Combine(dir, "ampinstance"));
        File.WriteAllText(Path.Combine(dir, "AMPConfig.conf"),
            $"Meta.InstanceName={name ?? Name}\nMeta.Module={module}\nWebserver.IP=127.0.0.1\nWebserver.Port={Port}\n{settings}");
        // A non-zero exit from AttachInstance fails the test here, before any command under test
        // runs.
        Assert.Equal(0, Run("AttachInstance", dir).Code);
    }

    protected (int Code, string Output) Run(params string[] args) => RunWithInput(null, args);

    protected (int Code, string Output) RunWithInput(string? input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [typeof(Core).Assembly.Location, "--nobanner", .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            Environment = { ["HOME"] = Home }
        };
        foreach (var pair in Env) start.Environment[pair.Key] = pair.Value;
        using var process = Process.Start(start)!;
        // Stdin is closed straight after the optional line, so a command that prompts reads
        // end-of-input instead of waiting.
        if (input != null) process.StandardInput.WriteLine(input);
        process.StandardInput.Close();
        // Both pipes are read concurrently before WaitForExit; reading them one after the other
        // could block once the child fills the unread pipe's buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        // Stdout comes first and stderr after it, so the order in which the two were written is
        // lost.
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>
    /// Split with a limit of 2 keeps any '=' inside a value; a line with no '=' makes p[1] throw,
    /// and a repeated key makes ToDictionary throw.
    /// </summary>
    protected Dictionary<string, string> Config(string? name = null) => File.ReadAllLines(Path.Combine(Home, "import", name ?? Name, "AMPConfig.conf"))
        .Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
}
