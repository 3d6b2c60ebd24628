using System.Text.RegularExpressions;
using ModuleShared;

namespace ModuleShared.Tests;

public class TestSettings : SettingStore
{
    public enum Mode { Easy, Hard }

    public class ServerSettings : SettingSectionStore
    {
        [WebSetting("Port", "", true, "port")]
        public int Port = 27015;

        [WebSetting("Log", Tag: "sv_log")]
        public bool Log = false;

        [WebSetting("Mode", Tag: "mode")]
        public Mode Difficulty = Mode.Hard;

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
        var values = store.GetAllTaggedValues(true);
        Assert.DoesNotContain("sv_log", values.Keys);
        Assert.Equal(27015, values["port"]);

        store.Server.Log = true;
        Assert.Equal(true, store.GetAllTaggedValues(true)["sv_log"]);
    }

    [Fact]
    public void NodeNamesAreNamespaceSectionField()
    {
        var store = new TestSettings();
        string node = SettingStore.GetSettingNodeName(() => store.Server.Port);

        Assert.Equal("ModuleShared.Tests.Server.Port", node);
        Assert.True(store.IsKnownSettingNode(node));
        Assert.False(store.IsKnownSettingNode("ModuleShared.Tests.Server.Nope"));
    }
}

public class BindingTests
{
    private static void Target(int count, Dictionary<string, string> named, string name = "dflt", bool? flag = null) { }

    [Fact]
    public void BindsByPositionWithDefaultsAndNamedArguments()
    {
        var named = new Dictionary<string, string> { ["a"] = "b" };
        var result = ConsoleArgumentBinder.Bind(typeof(BindingTests).GetMethod(nameof(Target), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetParameters(),
            ["42", "ignored"], named, _ => throw new InvalidOperationException());

        Assert.True(result.Success);
        Assert.Equal(42, result.Values[0]);
        Assert.Same(named, result.Values[1]);
        Assert.Equal("dflt", result.Values[2]);
        Assert.Null(result.Values[3]);
    }

    [Fact]
    public void AnUnparseableValueTypeIsAnErrorAndAMissingOneIsPromptedFor()
    {
        var parameters = typeof(BindingTests).GetMethod(nameof(Target), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetParameters();

        Assert.False(ConsoleArgumentBinder.Bind(parameters, ["many"], new(), _ => null).Success);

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
        ok.EnableUpdates();
        ok.Run(t => t.ProgressPercent = 50);
        Assert.Equal(TaskState.Finished, await ok.WaitForCompletionAsync(5000));
        Assert.Equal(1, progressEvents);
        Assert.True(ok.Status);

        var failing = manager.CreateTask("bad").Run(_ => throw new IOException("disk"));
        Assert.Equal(TaskState.Failed, await failing.WaitForCompletionAsync(5000));
        Assert.False(failing.Status);
        Assert.Equal("disk", failing.Reason);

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

        [MessageHandler(@"^Player (\w+)", Priority: 10)]
        public bool Late(Match m) { Calls.Add("late:" + m.Groups[1].Value); return true; }

        [MessageHandler(@"^Player", Priority: 1, AllowOtherHandlers: true)]
        public bool Early(Match m) { Calls.Add("early"); return true; }

        [MessageHandler(@"^chat", RegexOptions.IgnoreCase)]
        public bool Chat(Match m) { Calls.Add("chat"); return true; }

        public bool Process(string line) => ProcessOutput(line);
    }

    [Fact]
    public void HandlersRunByPriorityAndStopAtTheFirstThatDoesNotAllowOthers()
    {
        var server = new Server();

        Assert.True(server.Process("Player bob joined"));
        Assert.True(server.Process("CHAT hi"));
        Assert.False(server.Process("nothing"));

        Assert.Equal(["early", "late:bob", "chat"], server.Calls);
    }

    [Fact]
    public void ConsoleKeepsTheLast40LinesAndACancelledLineIsDropped()
    {
        var server = new Server();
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

        Assert.Equal([100, 102, 200], range.ToArray());
        Assert.True(range.Contains(200));
        Assert.False(range.Contains(101));
    }
}
