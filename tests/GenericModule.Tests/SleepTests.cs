/*
 * Tests the universal sleep feature through the generic base: with no players left, the module
 * puts the server to sleep, either on Host.Tick or when the Sleep action is called. While it
 * sleeps, a listener on the configured port answers Steam queries or watches for traffic, and
 * either one wakes the server back to Ready. The test drives time-based checks itself by calling
 * Host.Tick, so the number and order of ticks decide what happens. The last test checks that a
 * tick also sends the configured heartbeat command.
 */
using ModuleShared;
using Newtonsoft.Json.Linq;
using steamcmdplugin;
using System.Net;

namespace GenericModule.Tests;

public class GenericSleepTests : GenericRun
{
    [Fact]
    public async Task AnIdleServerSleepsOnTickAnswersSteamQueriesAndWakesOnOne()
    {
        // The query port is random, so parallel runs are unlikely to clash.
        int queryPort = Random.Shared.Next(20000, 32000);
        await LoadAsync(new
        {
            SupportsUniversalSleep = true, UniversalSleepSteamQueryPortRef = "QueryPort", WakeupMode = "SteamQuery",
            Ports = new object[] { new { Ref = "GamePort", Name = "Game Port", Port = 27015, Protocol = "UDP" }, new { Ref = "QueryPort", Name = "Query Port", Port = queryPort, Protocol = "UDP" } }
        }, limits: new { SleepMode = true, SleepDelayMinutes = 2, SleepStartThresholdSeconds = 3 });
        // The start is timed from the launch, not from when the module was loaded.
        await Task.Delay(4000);
        // The start must be older than SleepStartThresholdSeconds (3) before sleep is allowed,
        // which the four-second wait above ensures.
        await StartAsync();
        // Kicking the only player empties the user list, which is the condition for sleeping.
        await Host.CallAsync("WriteLine", JObject.Parse("{\"message\":\"kick Alice\"}"));
        await Seen("event LastUserLeaves");
        await Task.Delay(1000);

        // As the asserts show, the first tick after the last player leaves keeps the server Ready,
        // and only the second one sends it to sleep.
        Host.Tick();
        Assert.Equal(ApplicationState.Ready, Host.App.State);
        Host.Tick();
        for (int i = 0; i < 100 && Host.App.State != ApplicationState.Sleeping; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Sleeping, Host.App.State);

        // Sleeping is reported just before the listener takes the port, so the first query may go unheard.
        SteamQueryResponse? answer = null;
        // Up to 20 attempts 200 ms apart; a null answer means nothing replied on the query port
        // yet.
        for (int i = 0; i < 20 && answer == null; i++, await Task.Delay(200)) answer = await SteamQueryClient.GetServerInfo(IPAddress.Loopback, queryPort);

        Assert.NotNull(answer);
        // Answering the query is also what wakes the server, so it must return to Ready within
        // about 20 seconds.
        for (int i = 0; i < 200 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.True(ApplicationState.Ready == Host.App.State, $"{Host.App.State}\n{Output}");
    }

    [Fact]
    public async Task AnyTrafficToTheAppPortWakesTheSleepingServer()
    {
        int gamePort = Random.Shared.Next(20000, 32000);
        await LoadAsync(new
        {
            SupportsUniversalSleep = true, UniversalSleepApplicationUDPPortRef = "WakePort", WakeupMode = "AnyTraffic",
            Ports = new object[] { new { Ref = "WakePort", Name = "Wake Port", Port = gamePort, Protocol = "UDP" } }
        });
        await StartAsync();
        // Sleep is called again every 100 ms, up to 50 times, until PreparingToSleep appears, so a
        // call that comes too early to take effect does not fail the test.
        for (int i = 0; i < 50 && !Output.ToString().Contains("PreparingToSleep"); i++, await Task.Delay(100)) await Host.CallAsync("Sleep", new JObject());
        for (int i = 0; i < 100 && Host.App.State != ApplicationState.Sleeping; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Sleeping, Host.App.State);

        using var udp = new System.Net.Sockets.UdpClient();
        // Any datagram to the wake port should wake the server; three bytes are sent every 200 ms
        // while it still reports Sleeping.
        for (int i = 0; i < 20 && Host.App.State == ApplicationState.Sleeping; i++, await Task.Delay(200)) udp.Send([1, 2, 3], 3, "127.0.0.1", gamePort);

        for (int i = 0; i < 200 && Host.App.State != ApplicationState.Ready; i++) await Task.Delay(100);
        Assert.Equal(ApplicationState.Ready, Host.App.State);
    }

    [Fact]
    public async Task TheHeartbeatCommandIsSentOnTick()
    {
        // The heartbeat interval is half a minute, yet a single tick is expected to send the first
        // heartbeat; the server echoes the say as "[Server] beat".
        await LoadAsync(new { RCONHeartbeatCommand = "say beat", RCONHeartbeatMinutes = 0.5 });
        await StartAsync();

        Host.Tick();

        await Seen("console: [Server] beat");
    }
}
