/*
 * Loads a module and its plugins into a Host rooted at the current directory. It then reads
 * commands from standard input until "quit" or end of input, and prints one reply line for each
 * command.
 */
using Newtonsoft.Json.Linq;

namespace PluginHost;

public static class Program
{
    /// <summary>
    /// PluginHost ModuleName [PluginName ...], run in the instance directory. Then one command a
    /// line: "Method {json args}", "tick" or "quit".
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: PluginHost <ModuleName> [PluginName ...]");
            return 1;
        }

        var host = new Host(Directory.GetCurrentDirectory(), Console.Out);
        await host.LoadAsync(args[0], args[1..]);
        // Printed once loading has finished, before any command is read.
        Console.WriteLine($"ready: {args[0]} {string.Join(' ', args[1..])}");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "quit") break;
            if (line == "tick")
            {
                host.Tick();
                Console.WriteLine("ok");
                continue;
            }

            // Splits at the first space only, so the JSON may contain spaces. A missing argument
            // part becomes an empty object.
            var parts = line.Split(' ', 2);
            try
            {
                var result = await host.CallAsync(parts[0], parts.Length > 1 ? JObject.Parse(parts[1]) : new JObject());
                Console.WriteLine(Host.Json(result));
            }
            catch (Exception ex)
            {
                // Exceptions wrapped by reflection report their inner message.
                Console.WriteLine($"error: {(ex is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner.Message : ex.Message)}");
            }
        }

        // On exit the app is stopped if it isn't already. A NotSupportedException from Stop is
        // ignored.
        try { if (host.App is { State: not ModuleShared.ApplicationState.Stopped } app) app.Stop(); }
        catch (NotSupportedException) { }
        return 0;
    }
}
