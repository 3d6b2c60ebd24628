/*
 * Unit tests for the shared module library. They cover setting stores that expose fields by tag
 * and node name, the console argument binder, and running tasks. They also cover the output
 * handler dispatch and console buffer of the server base class, port ranges, signed metrics
 * packets with their UDP server, value coercion, a file tail logger and runs of external
 * utilities. Each test class builds its own objects. Tests that use sockets, threads or files wait
 * by polling with a bounded number of short delays rather than one fixed sleep.
 */
using System.Text.RegularExpressions;
using ModuleShared;

namespace ModuleShared.Tests;

public class TestSettings : SettingStore
{
    public enum Mode { Easy, Hard }

    public class ServerSettings : SettingSectionStore
    {
        /// <summary>
        /// The fourth argument is the tag, and the tests expect this field under the key port.
        /// </summary>
        [WebSetting("Port", "", true, "port")]
        public int Port = 27015;

        [WebSetting("Log", Tag: "sv_log")]
        public bool Log = false;

        /// <summary>
        /// Tagged enum values come back as their underlying number, so Hard, the second member,
        /// gives 1.
        /// </summary>
        [WebSetting("Mode", Tag: "mode")]
        public Mode Difficulty = Mode.Hard;

        /// <summary>
        /// Has no tag, so it must not appear among the tagged values.
        /// </summary>
        [WebSetting("Untagged")]
        public string Untagged = "x";
    }

    public ServerSettings Server = new();
}

public class SettingStoreTests
{
    [Fact]
    public void TaggedValuesAreKeyedByTag()
    {
        var values = new TestSettings().GetAllTaggedValues();

        Assert.Equal(27015, values["port"]);
        Assert.Equal(false, values["sv_log"]);
        Assert.Equal(1, values["mode"]);
        Assert.DoesNotContain("Untagged", values.Keys);
    }

    [Fact]
    public void OnlyTrueBoolsDropsFalseBoolsAndKeepsOtherValues()
    {
        var store = new TestSettings();
        // Passing true drops bools that are false but keeps values of other types, such as the
        // port.
        var values = store.GetAllTaggedValues(true);
        Assert.DoesNotContain("sv_log", values.Keys);
        Assert.Equal(27015, values["port"]);

        // Once the bool is true, the same call returns it.
        store.Server.Log = true;
        Assert.Equal(true, store.GetAllTaggedValues(true)["sv_log"]);
    }

    [Fact]
    public void NodeNamesAreNamespaceSectionField()
    {
        var store = new TestSettings();
        // The node name joins the test namespace, the section field Server and the setting field
        // Port with dots; the class names TestSettings and ServerSettings do not appear in it.
        string node = SettingStore.GetSettingNodeName(() => store.Server.Port);

        Assert.Equal("ModuleShared.Tests.Server.Port", node);
        Assert.True(store.IsKnownSettingNode(node));
        Assert.False(store.IsKnownSettingNode("ModuleShared.Tests.Server.Nope"));
    }
}

public class BindingTests
{
    /// <summary>
    /// Only its parameter list is used: an int, a dictionary that takes the named arguments, a
    /// string with a default, and a nullable bool.
    /// </summary>
    private static void Target(int count, Dictionary<string, string> named, string name = "dflt", bool? flag = null) { }

    [Fact]
    public void BindsByPositionWithDefaultsAndNamedArguments()
    {
        var named = new Dictionary<string, string> { ["a"] = "b" };
        // The prompt callback throws, so success here also shows that nothing was prompted for.
        // count comes from 42, and the dictionary is handed over as the same instance. name keeps
        // its default rather than taking the second positional word.
        var result = ConsoleArgumentBinder.Bind(typeof(BindingTests).GetMethod(nameof(Target), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetParameters(),
            ["42", "ignored"], named, _ => throw new InvalidOperationException());

        Assert.True(result.Success);
        Assert.Equal(42, result.Values[0]);
        Assert.Same(named, result.Values[1]);
        Assert.Equal("dflt", result.Values[2]);
        // A nullable parameter with no value and a null default stays null.
        Assert.Null(result.Values[3]);
    }

    [Fact]
    public void AnUnparseableValueTypeIsAnErrorAndAMissingOneIsPromptedFor()
    {
        var parameters = typeof(BindingTests).GetMethod(nameof(Target), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetParameters();

        // many cannot be parsed as an int, so binding fails instead of falling back to the prompt.
        Assert.False(ConsoleArgumentBinder.Bind(parameters, ["many"], new(), _ => null).Success);

        // With no positional words count is missing, so the callback is asked for it and its 7 is
        // parsed.
        var prompted = ConsoleArgumentBinder.Bind(parameters, [], new(), p => p.Name == "count" ? "7" : null);
        Assert.Equal(7, prompted.Values[0]);
    }
}

public class RunningTaskTests
{
    [Fact]
    public async Task RunEndsFinishedOrFailedAndReportsProgress()
    {
        var manager = new NullRunningTasksManager();
        int progressEvents = 0;

        var ok = manager.CreateTask("ok");
        ok.ProgressChanged += (_, _) => progressEvents++;
        // Updates are enabled before Run, so the single ProgressPercent change raises exactly one
        // event.
        ok.EnableUpdates();
        ok.Run(t => t.ProgressPercent = 50);
        Assert.Equal(TaskState.Finished, await ok.WaitForCompletionAsync(5000));
        Assert.Equal(1, progressEvents);
        Assert.True(ok.Status);

        // An exception thrown by the work marks the task Failed, and its message becomes Reason.
        var failing = manager.CreateTask("bad").Run(_ => throw new IOException("disk"));
        Assert.Equal(TaskState.Failed, await failing.WaitForCompletionAsync(5000));
        Assert.False(failing.Status);
        Assert.Equal("disk", failing.Reason);

        // An OperationCanceledException from async work ends the task as Cancelled rather than
        // Failed.
        var cancelled = manager.CreateTask("cancel").RunAsync(_ => throw new OperationCanceledException());
        Assert.Equal(TaskState.Cancelled, await cancelled.WaitForCompletionAsync(5000));
    }
}

public class AppServerBaseTests
{
    private class Server : AppServerBase
    {
        public readonly List<string> Calls = new();

        public Server() : base(NullLogger.Default) { }

        /// <summary>
        /// Priority orders the handlers, so Early (1) runs before Late (10) when both patterns
        /// match.
        /// </summary>
        [MessageHandler(@"^Player (\w+)", Priority: 10)]
        public bool Late(Match m) { Calls.Add("late:" + m.Groups[1].Value); return true; }

        /// <summary>
        /// AllowOtherHandlers lets dispatch go on to the next handler; Late does not allow it, so
        /// it ends dispatch for that line.
        /// </summary>
        [MessageHandler(@"^Player", Priority: 1, AllowOtherHandlers: true)]
        public bool Early(Match m) { Calls.Add("early"); return true; }

        [MessageHandler(@"^chat", RegexOptions.IgnoreCase)]
        public bool Chat(Match m) { Calls.Add("chat"); return true; }

        /// <summary>
        /// Exposes the protected ProcessOutput, which returns whether any handler took the line.
        /// </summary>
        public bool Process(string line) => ProcessOutput(line);
    }

    [Fact]
    public void HandlersRunByPriorityAndStopAtTheFirstThatDoesNotAllowOthers()
    {
        var server = new Server();

        Assert.True(server.Process("Player bob joined"));
        Assert.True(server.Process("CHAT hi"));
        Assert.False(server.Process("nothing"));

        // For Player bob joined, Early runs and then Late captures bob. CHAT hi matches the
        // case-insensitive pattern. The line nothing matches no handler and adds no call.
        Assert.Equal(["early", "late:bob", "chat"], server.Calls);
    }

    [Fact]
    public void ConsoleKeepsTheLast40LinesAndACancelledLineIsDropped()
    {
        var server = new Server();
        // Setting Cancel in the handler keeps that line out of the buffer.
        server.ConsoleOutputReceived += (_, e) => e.Cancel = e.Data.Contents == "secret";
        for (int i = 0; i < 45; i++) server.InjectOutput("test", $"line {i}");
        server.InjectOutput("test", "secret");

        var lines = server.GetEntriesSince().Select(e => e.Contents).ToList();
        Assert.Equal(40, lines.Count);
        Assert.Equal("line 5", lines[0]);
        Assert.DoesNotContain("secret", lines);
    }
}

public class PortTests
{
    [Fact]
    public void SparseRangeParsesRangesAndRejectsReversedOnes()
    {
        var range = new SparseRange();
        Assert.True(range.TryAddRange("100-102"));
        Assert.True(range.TryAddRange("200"));
        Assert.False(range.TryAddRange("10-5"));
        range.Remove(101);

        // 100-102 adds 100, 101 and 102, while 10-5 is reversed and adds nothing. Removing 101
        // leaves 100, 102 and 200 in ascending order.
        Assert.Equal([100, 102, 200], range.ToArray());
        Assert.True(range.Contains(200));
        Assert.False(range.Contains(101));
    }
}

public class MetricsTests
{
    [Fact]
    public async Task PacketsAreSignedComparedByContentAndKeepArrivingAfterAFailingSubscriber()
    {
        var id = Guid.NewGuid();
        // RawValue equal to MaxValue gives 100 percent.
        var full = new Dictionary<string, MetricInfo> { ["RAM"] = new() { RawValue = 4096, MaxValue = 4096 } };
        var packet = new MetricsInfoPacket(id, ApplicationState.Ready, full, SimpleTimespan.FromTimespan(TimeSpan.FromMinutes(5)));
        Assert.Equal(100, packet.Metrics["RAM"].Percent);
        // Equality compares content, so changing only the state makes two packets differ.
        Assert.NotEqual(packet, new MetricsInfoPacket(id, ApplicationState.Stopped, full, packet.Uptime));

        // A packet signed with the key that the lookup returns parses back to an equal packet. A
        // different key, or no signature, yields null.
        Assert.Equal(packet, MetricsInfoPacket.Parse(packet.GetBytes("key"), _ => "key"));
        Assert.Null(MetricsInfoPacket.Parse(packet.GetBytes("other"), _ => "key"));
        var unsigned = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(packet));
        Assert.Null(MetricsInfoPacket.Parse(unsigned, _ => "key"));

        int port;
        // Binding to port 0 lets the OS pick a free port; it is released when the using ends and
        // then reused for the server.
        using (var probe = new System.Net.Sockets.UdpClient(0)) port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var server = new MetricsInfoServer(port, NullLogger.Default, _ => "key");
        var received = new List<ApplicationState>();
        // The handler throws on Starting, and Ready still arriving shows that one failing
        // subscriber does not stop reception.
        server.MetricsReceived += (_, e) => { lock (received) received.Add(e.Data.State); if (e.Data.State == ApplicationState.Starting) throw new InvalidOperationException(); };
        Assert.True(await server.InitAsync());
        using var sender = new System.Net.Sockets.UdpClient();
        foreach (var state in new[] { ApplicationState.Starting, ApplicationState.Ready })
        {
            var bytes = new MetricsInfoPacket(id, state, full, packet.Uptime).GetBytes("key");
            await sender.SendAsync(bytes, bytes.Length, "127.0.0.1", port);
            // Polls for up to five seconds for each state before sending the next one, so the
            // order in received matches the send order.
            for (int i = 0; i < 50 && !received.Contains(state); i++) await Task.Delay(100);
        }
        Assert.Equal([ApplicationState.Starting, ApplicationState.Ready], received);
    }
}

public class CoercionTests
{
    [Fact]
#pragma warning disable CS0618
    public void BoolWordsAndMillisecondDatesAreReadAndANullTimespanStaysNull()
    {
        // A word such as yes is read as true for a nullable bool.
        Assert.Equal(true, "yes".CoerceIntoOLD(typeof(bool?)));
        // The millisecond count is compared with the same UTC instant converted to local time, so
        // both string forms must return local time.
        var local = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
        Assert.Equal(local, "Date(946684800000)".CoerceIntoOLD(typeof(DateTime)));
        Assert.Equal(local, TypeCoercion.CoerceOrNull("/Date(946684800000)/", typeof(DateTime)));
        // A JSON null read through the converter yields null rather than a zero span.
        Assert.Null(Newtonsoft.Json.JsonConvert.DeserializeObject<SimpleTimespan>("null", new SimpleTimespanJsonConverter()));
    }
#pragma warning restore CS0618
}

public class FileTailTests
{
    private static async Task WaitFor(List<string> lines, string line)
    {
        // Polls up to 50 times at 100 ms, about five seconds, and returns silently on timeout,
        // leaving the final assertion to report missing lines.
        for (int i = 0; i < 50; i++)
        {
            lock (lines) if (lines.Contains(line)) return;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task LinesAreRaisedWholeAndOnceAcrossAlternatingFilesAndAFailingHandler()
    {
        var dir = Directory.CreateTempSubdirectory("tail").FullName;
        string a = Path.Combine(dir, "a.log"), b = Path.Combine(dir, "b.log");
        File.WriteAllText(a, "a1\n");
        // Setting a.log a minute in the past makes b.log, written next, the newest match of the
        // pattern.
        File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddMinutes(-1));
        var lines = new List<string>();
        // A retarget interval of 100 makes the switch between files happen within the test's short
        // waits.
        var tail = new FileTailLogger(Path.Combine(dir, "*.log"), MonitorMethod.Polling) { RetargetInterval = 100 };
        tail.LineOutput += (_, e) => { lock (lines) lines.Add(e.Data); if (e.Data == "boom") throw new IOException(); };
        tail.Start();

        // b.log ends with hal and no newline, so hal must not be raised yet. boom makes the
        // handler throw, and later lines must still arrive.
        File.WriteAllText(b, "b1\nboom\nhal");
        await WaitFor(lines, "boom");
        // Waiting longer than the interval lets a read see the unterminated hal before the rest is
        // appended, so the test checks that hal is joined into half done.
        await Task.Delay(300);
        File.AppendAllText(b, "f done\n");
        await WaitFor(lines, "half done");
        File.AppendAllText(a, "a2\n");
        // Two writes a few milliseconds apart can share a modification time; a.log must be the newer.
        File.SetLastWriteTimeUtc(a, File.GetLastWriteTimeUtc(b).AddSeconds(1));
        await WaitFor(lines, "a2");
        tail.Stop();

        // Each line appears once and whole: a1 is not repeated when a.log becomes the target
        // again, and hal and f done form a single line.
        Assert.Equal(["a1", "b1", "boom", "half done", "a2"], lines);
    }
}

public class UtilityTests
{
    [Fact]
    public void OutputLargerThanAPipeNeitherBlocksNorIsCut()
    {
        // seq 1 50000 writes about 289 KB, more than a pipe holds, and the last line must still be
        // 50000.
        Assert.EndsWith("\n50000", Utilities.GetUtilityOutput("seq", "1 50000"));
        // Runs on a pool task with a 10 second wait, so a blocked pipe shows up as a failed
        // assertion rather than a hung test; exit code 0 is expected.
        var hidden = Task.Run(() => Utilities.RunUtility("seq", "1 50000", Hidden: true));
        Assert.True(hidden.Wait(10000));
        Assert.Equal(0, hidden.Result);
    }
}
