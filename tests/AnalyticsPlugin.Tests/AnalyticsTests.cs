using System.Reflection;
using AnalyticsPlugin;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;
using Unity;

namespace AnalyticsPlugin.Tests;

/// <summary>
/// The plug-in in the example host beside a module with a user list, with no licence features:
/// it reports demo data. The GeoIP file is the small one beside these tests (make-geoip.pl),
/// placed where the plug-in reads it, so nothing is downloaded.
/// </summary>
public class AnalyticsTests
{
    private readonly string dir = Directory.CreateTempSubdirectory("analytics").FullName;

    public AnalyticsTests() => File.SetLastWriteTime("geoip-data.mmdb.gz", DateTime.Now);

    private async Task<Host> StartAsync(string settings = "{}")
    {
        File.WriteAllText(Path.Combine(dir, "AnalyticsPlugin.Settings.json"), settings);
        var host = new Host(dir, TextWriter.Null);
        await host.LoadAsync("ProductStockCheckerModule", "AnalyticsPlugin");
        return host;
    }

    private static List<UserSession> Sessions(Host host) => host.Container.Resolve<IDataStoreProvider>().Table<UserSession>().ToList();

    private static JObject Summary(Host host, string args) => JObject.FromObject(host.CallAsync("GetAnalyticsSummary", JObject.Parse(args)).Result!);

    private static JToken Entry(JObject summary, string key) => summary["CurrentPeriod"]!.First(e => (string)e["Key"]! == key);

    [Fact]
    public async Task ReportsAreComputedFromTheDemoData()
    {
        var host = await StartAsync();
        var sessions = Sessions(host);
        Assert.True(sessions.Count > 1000);
        Assert.All(sessions, s => Assert.Equal("DEMO DATA", s.META));

        var summary = Summary(host, "{\"PeriodDays\":7}");

        var start = DateTime.UtcNow.Date.AddDays(-7);
        Assert.True((bool)summary["Demo"]!);
        var total = Entry(summary, "TotalSessions");
        Assert.Equal(sessions.Count(s => s.Started >= start), (int)total["Value"]!);
        int previous = sessions.Count(s => s.Started >= start.AddDays(-7) && s.Started < start);
        Assert.Equal(previous, (int)total["PreviousValue"]!);
        Assert.Equal(Math.Round(((int)total["Value"]! - previous) / (double)previous * 100, 2), (double)total["Change"]!);
        var current = sessions.Where(s => s.Started >= start).ToList();
        Assert.Equal(current.Count / (double)current.Select(s => s.UserId).Distinct().Count(), (double)Entry(summary, "AverageSessionsPerUser")["Value"]!, 2);
        Assert.Equal(7 * 24 - 1, summary["TimeSplits"]!.Count());
    }

    [Fact]
    public async Task FiltersNarrowTheCurrentPeriodAndAnEmptyPeriodShowsNoChange()
    {
        var host = await StartAsync();

        var country = Summary(host, "{\"PeriodDays\":30}")["Countries"]!.Last!;
        var filtered = Summary(host, $"{{\"PeriodDays\":30,\"Filters\":{{\"Country\":\"{country["Country"]}\"}}}}");
        Assert.Equal((int)country["SessionCount"]!, (int)Entry(filtered, "TotalSessions")["Value"]!);
        Assert.Equal((string)country["Country"]!, (string)Assert.Single(filtered["Countries"]!)["Country"]!);
        await Assert.ThrowsAsync<TargetInvocationException>(() => host.CallAsync("GetAnalyticsSummary", JObject.Parse("{\"Filters\":{\"NoSuchField\":\"x\"}}")));

        var empty = Summary(host, $"{{\"PeriodDays\":7,\"StartDate\":\"{DateTime.UtcNow.Date.AddDays(8):O}\"}}");
        var total = Entry(empty, "TotalSessions");
        Assert.Equal(0, (int)total["Value"]!);
        Assert.True((int)total["PreviousValue"]! > 0);
        Assert.Equal(0, (double)total["Change"]!);
    }

    [Fact]
    public async Task DemoDataIsToppedUpOnStartAndOldRecordsArePurged()
    {
        var first = await StartAsync();
        var latest = Sessions(first).Max(s => s.Started);
        var cut = latest.AddDays(-10);
        var store = first.Container.Resolve<IDataStoreProvider>();
        store.DeleteRange<UserSession>(s => s.Started > cut);
        var expired = new UserSession { Started = DateTime.UtcNow.AddDays(-731) };
        var kept = new UserSession { Started = DateTime.UtcNow.AddDays(-700) };
        store.AddRange([expired, kept]);

        // The retention period needs a licence feature this host does not grant: the default stands.
        var second = await StartAsync("{\"Privacy\":{\"DataRetentionPeriod\":30}}");

        var sessions = Sessions(second);
        Assert.True(sessions.Max(s => s.Started) > latest.AddDays(-3));
        Assert.DoesNotContain(sessions, s => s.Id == expired.Id);
        Assert.Contains(sessions, s => s.Id == kept.Id);
    }
}
