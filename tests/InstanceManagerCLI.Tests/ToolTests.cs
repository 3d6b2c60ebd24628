/*
 * Exercises CLI commands that reach beyond the instance directory: the log, tmux console and shell
 * of a running instance, opening its URL in a browser, converting a PEM certificate and key to
 * PFX, and the firewall commands. Where the CLI calls out to another program, the test either puts
 * a script of that name first on PATH or runs the real tool (script, openssl, iptables, ufw) to
 * read the result back. IsolatedTests hands each body to Isolation.RunAsync; when that returns a
 * non-null result the test returns at once, otherwise it runs the body.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace InstanceManagerCLI.Tests;

public class LogAndConsoleTests : CliRun
{
    [Fact]
    public async Task LastLogViewAndShellReachTheRunningInstance()
    {
        Attach();
        // View on an instance that was never started reports it as not running.
        Assert.Contains("is not running", Run("View", Name).Output);
        Run("start", Name);
        Env["EDITOR"] = "cat";

        // LastLog shows the line the running instance wrote once it was listening.
        Assert.Contains($"{Name} (Minecraft) listening on 127.0.0.1:{Port}", Run("LastLog", Name).Output);

        // tmux attach needs a terminal: script gives it one, and Ctrl+B d detaches again.
        var view = new ProcessStartInfo("script", ["-qec", $"dotnet {typeof(Core).Assembly.Location} --nobanner View {Name}", "/dev/null"])
        { RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["HOME"] = Home, ["TERM"] = "xterm" } };
        using (var attached = Process.Start(view)!)
        {
            // Reading starts before the wait so output cannot fill the pipe and stall the view;
            // the 3 seconds let tmux attach and draw before the detach keys go in.
            var screen = attached.StandardOutput.ReadToEndAsync();
            await Task.Delay(3000);
            attached.StandardInput.Write("\u0002d");
            attached.StandardInput.Flush();
            // WaitForExit(10000) returns false if the detach did not end the process within ten
            // seconds.
            Assert.True(attached.WaitForExit(10000));
            Assert.Contains("listening on", await screen);
        }

        // Shell takes pwd from stdin and prints the instance directory; end of input then ends it.
        Assert.Contains(InstanceDir, RunWithInput("pwd", "--advanced", "Shell", Name).Output);
    }

    [Fact]
    public void BrowseOpensTheInstanceUrlWithXdgOpen()
    {
        Attach();
        var bin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
        // The script writes its first argument to HOME/opened, so the URL the CLI passed can be
        // read back.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {Home}/opened\n");
        // 0b111_101_101 is rwxr-xr-x, which makes the script executable.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Env["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");

        // Before DISPLAY is added to Env, browse refuses with a message.
        Assert.Contains("No active display session", Run("browse", Name).Output);
        Env["DISPLAY"] = ":0";
        Run("browse", Name);

        // xdg-open may run after the CLI exits, so the file is polled for up to 5 seconds (50 ×
        // 100 ms).
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(Home, "opened")); i++) Thread.Sleep(100);
        Assert.Equal($"http://127.0.0.1:{Port}/", File.ReadAllText(Path.Combine(Home, "opened")).Trim());
    }
}

public class CertificateTests : CliRun
{
    [Fact]
    public void ConvertCertificateWritesAPfxThatOpensslReadsBack()
    {
        // A self-signed certificate for game.test with an unencrypted key (-nodes), valid one day.
        Process.Start("openssl", ["req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", $"{Home}/key.pem", "-out", $"{Home}/cert.pem", "-subj", "/CN=game.test", "-days", "1"])!.WaitForExit();

        // The password holds a space and a #, checking it reaches the PFX intact; game.test
        // becomes the friendlyName openssl prints.
        Assert.Equal(0, Run("--advanced", "convcert", $"{Home}/cert.pem", $"{Home}/key.pem", "game.test", $"{Home}/out.pfx", "Pfx#Pass !2").Code);

        var read = Process.Start(new ProcessStartInfo("openssl", ["pkcs12", "-in", $"{Home}/out.pfx", "-passin", "pass:Pfx#Pass !2", "-nokeys"]) { RedirectStandardOutput = true })!;
        Assert.Contains("friendlyName: game.test", read.StandardOutput.ReadToEnd());
        // A missing certificate file exits -1, seen as 255 after masking to the low byte.
        Assert.Equal(-1 & 0xFF, Run("--advanced", "convcert", $"{Home}/missing.pem", $"{Home}/key.pem", "x", $"{Home}/x.pfx", "p").Code & 0xFF);
    }
}

/// <summary>
/// Each test runs itself again as root in a private network and mount namespace, with copies of
/// /etc and /home, so the firewall rules, /home/amp and /etc/letsencrypt exist only there.
/// </summary>
public class IsolatedTests : CliRun
{
    private static async Task<bool> RunIsolatedAsync([CallerMemberName] string test = "") =>
        await Isolation.RunAsync(typeof(IsolatedTests), root => $"mkdir -p {root}/home/amp && mount --bind {root}/home /home", test) != null;

    [Fact]
    public async Task UpdateFirewallOpensTheInstancesPortsOnceAndResetFirewallRemovesThem()
    {
        if (await RunIsolatedAsync()) return;
        Attach(settings: "Minecraft.Game.UDPPort=27015");
        Run("RebindInstance", Name, "0.0.0.0", Port.ToString());
        Directory.CreateDirectory("/home/amp/.ampdata");
        // The registration is also copied to /home/amp/.ampdata, which exists only inside the
        // isolated mount.
        File.Copy(Path.Combine(Home, ".ampdata", "instances.json"), "/home/amp/.ampdata/instances.json");
        string Rules() => Process.Start(new ProcessStartInfo("iptables", ["-n", "-L", "INPUT"]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();

        // The trailing true makes a dry run: it counts two rules, web port and UDP port, and
        // changes nothing in INPUT.
        var dry = Run("--advanced", "UpdateFirewall", "amp", "true");
        Assert.Contains("Would add 2 new firewall rules", dry.Output);
        Assert.DoesNotContain("AMP:", Rules());

        Assert.Equal(0, Run("--advanced", "UpdateFirewall").Code);
        // Each rule carries the comment AMP:<name>:<setting>, the tag these checks and the one
        // after reset look for.
        Assert.Contains($"/* AMP:{Name}:Core.Webserver.Port */", Rules());
        Assert.Contains($"/* AMP:{Name}:Minecraft.Game.UDPPort */", Rules());
        Assert.Contains("Firewall is already up-to-date", Run("--advanced", "UpdateFirewall").Output);
        Assert.Contains($"UDP/27015 (AMP:{Name}:Minecraft.Game.UDPPort)", Run("--advanced", "DumpFirewall").Output);
        Assert.Contains($"TCP/{Port} (AMP:{Name}:Core.Webserver.Port)", Run("--advanced", "DumpFirewall").Output);
        Assert.Contains($"UDP/27015 (AMP:{Name}:Minecraft.Game.UDPPort)", Run("--advanced", "DumpPorts").Output);

        Assert.Equal(0, Run("--advanced", "ResetFirewall").Code);
        Assert.DoesNotContain("AMP:", Rules());

        // With ufw enabled the CLI reports it is using UFW, and ResetFirewall clears the AMP rules
        // from ufw as well.
        Process.Start("ufw", ["--force", "enable"])!.WaitForExit();
        Assert.Contains("Using UFW firewall", Run("--advanced", "UpdateFirewall").Output);
        Assert.Equal(0, Run("--advanced", "ResetFirewall").Code);
        Assert.DoesNotContain("AMP:", Process.Start(new ProcessStartInfo("ufw", ["status"]) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd());
    }
}
