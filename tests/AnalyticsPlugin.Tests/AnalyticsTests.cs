/*
 * Each test writes a settings file into its temp directory, starts a Host with the stock checker
 * module and the plug-in, and then compares the reply of GetAnalyticsSummary with UserSession rows
 * read straight from the resolved data store. The expected figures are recomputed from those same
 * rows, so the tests hold whatever demo data was generated. Summary blocks on the host call and
 * turns the reply into JSON, and Entry picks a CurrentPeriod item by its Key.
 */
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
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own directory; two hosts
    /// started in one test share it, and with it the stored sessions that
    /// DemoDataIsToppedUpOnStartAndOldRecordsArePurged counts on.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("analytics").FullName;

    /// <summary>
    /// Runs before every test; AnUnreadableGeoIPDatabaseIsLogged sets the write time again after it
    /// puts the good file back.
    /// </summary>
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

    /// <summary>
    /// First throws when no item has that key, so a renamed metric fails the test at this point.
    /// </summary>
    private static JToken Entry(JObject summary, string key) => summary["CurrentPeriod"]!.First(e => (string)e["Key"]! == key);

    [Fact]
    public async Task ReportsAreComputedFromTheDemoData()
    {
        var host = await StartAsync();
        var sessions = Sessions(host);
        Assert.True(sessions.Count > 1000);
        Assert.All(sessions, s => Assert.Equal("DEMO DATA", s.META));

        var summary = Summary(host, "{\"PeriodDays\":7}");

        // The current period is the seven whole UTC days before today's midnight, and today itself
        // is left out: on the 10th it runs from the 3rd 00:00 up to the 10th 00:00, and the
        // previous period is the seven days before that.
        var start = DateTime.UtcNow.Date.AddDays(-7);
        Assert.True((bool)summary["Demo"]!);
        var total = Entry(summary, "TotalSessions");
        var current = sessions.Where(s => s.Started >= start && s.Started < DateTime.UtcNow.Date).ToList();
        Assert.Equal(current.Count, (int)total["Value"]!);
        int previous = sessions.Count(s => s.Started >= start.AddDays(-7) && s.Started < start);
        Assert.Equal(previous, (int)total["PreviousValue"]!);
        // Change is the percentage difference rounded to two places, for example 140 sessions
        // against 100 gives 40.
        Assert.Equal(Math.Round(((int)total["Value"]! - previous) / (double)previous * 100, 2), (double)total["Change"]!);
        Assert.Equal(current.Count / (double)current.Select(s => s.UserId).Distinct().Count(), (double)Entry(summary, "AverageSessionsPerUser")["Value"]!, 2);
        // Seven days hold 168 hours, and the summary is expected to have one fewer time split than
        // that.
        Assert.Equal(7 * 24 - 1, summary["TimeSplits"]!.Count());
    }

    [Fact]
    public async Task FiltersNarrowTheCurrentPeriodAndAnEmptyPeriodShowsNoChange()
    {
        var host = await StartAsync();

        // Filtering by the last listed country must give a total equal to that country's own
        // session count and leave only that country in the list.
        var country = Summary(host, "{\"PeriodDays\":30}")["Countries"]!.Last!;
        var filtered = Summary(host, $"{{\"PeriodDays\":30,\"Filters\":{{\"Country\":\"{country["Country"]}\"}}}}");
        Assert.Equal((int)country["SessionCount"]!, (int)Entry(filtered, "TotalSessions")["Value"]!);
        Assert.Equal((string)country["Country"]!, (string)Assert.Single(filtered["Countries"]!)["Country"]!);
        // A filter on a field that does not exist matches nothing and is not ignored; PeriodDays
        // is left at its default here.
        Assert.Equal(0, (int)Entry(Summary(host, "{\"Filters\":{\"NoSuchField\":\"x\"}}"), "TotalSessions")["Value"]!);

        var today = DateTime.UtcNow.Date;
        // With StartDate set to seven days ago, the sessions counted are those in [today-14,
        // today-7), so StartDate ends the period.
        var past = Summary(host, $"{{\"PeriodDays\":7,\"StartDate\":\"{today.AddDays(-7):O}\"}}");
        Assert.Equal(Sessions(host).Count(s => s.Started >= today.AddDays(-14) && s.Started < today.AddDays(-7)), (int)Entry(past, "TotalSessions")["Value"]!);

        // StartDate eight days ahead gives the empty window [today+1, today+8), while the previous
        // window [today-6, today+1) holds demo sessions; Change is still 0 and not -100.
        var empty = Summary(host, $"{{\"PeriodDays\":7,\"StartDate\":\"{DateTime.UtcNow.Date.AddDays(8):O}\"}}");
        var total = Entry(empty, "TotalSessions");
        Assert.Equal(0, (int)total["Value"]!);
        Assert.True((int)total["PreviousValue"]! > 0);
        Assert.Equal(0, (double)total["Change"]!);
    }

    [Fact]
    public async Task AnUnreadableGeoIPDatabaseIsLogged()
    {
        var good = File.ReadAllBytes("geoip-data.mmdb.gz");
        File.WriteAllText("geoip-data.mmdb.gz", "not a database");
        var console = Console.Out;
        try
        {
            var output = new SharedLog();
            Console.SetOut(output.Writer);
            await StartAsync();
            // The error may be logged after the load returns, so the output is polled for up to 50
            // × 100 ms.
            for (int i = 0; i < 50 && !output.ToString().Contains("Unable to load the GeoIP database"); i++) await Task.Delay(100);
            Assert.Contains("Unable to load the GeoIP database", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            File.WriteAllBytes("geoip-data.mmdb.gz", good);
            File.SetLastWriteTime("geoip-data.mmdb.gz", DateTime.Now);
        }
    }

    [Fact]
    public async Task DemoDataIsToppedUpOnStartAndOldRecordsArePurged()
    {
        // Sessions newer than ten days before the latest one are deleted, and then two are added
        // at 731 and 700 days old. The second start must generate data again up to within three
        // days of the old latest and must purge only the 731-day row.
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
