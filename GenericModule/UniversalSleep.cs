using ModuleShared;
using steamcmdplugin;
using System;
using System.Net;
using System.Threading.Tasks;

namespace GenericModule
{
    public class WakeupReasonEventArgs : EventArgs
    {
        public WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes WakeReason) => this.WakeReason = WakeReason;

        public GenericModuleConfig.SleepWakeupModes WakeReason { get; }
    }

    /// <summary>
    /// Stands in for a sleeping app on its ports: answers Steam queries with what the app last
    /// reported, and raises Wakeup on a query (SteamQuery) or on any packet to the app's UDP port
    /// (AnyTraffic). With ManualWake nothing wakes it.
    /// </summary>
    public sealed class UniversalSleep : IDisposable
    {
        private readonly IPAddress binding;
        private readonly int steamQueryPort;
        private readonly int appPort;
        private readonly GenericModuleConfig.SleepWakeupModes mode;
        private readonly ILogger log;
        private SteamQueryServer queryServer;
        private UdpPacketWaiter packetWaiter;
        private SteamQueryResponse snapshot;
        private int woken;

        public event EventHandler<WakeupReasonEventArgs> Wakeup;
        public event EventHandler SleepReady;

        public UniversalSleep(IPAddress binding, int steamQueryPort, int appPort, GenericModuleConfig.SleepWakeupModes mode, ILogger log)
        {
            this.binding = binding;
            this.steamQueryPort = steamQueryPort;
            this.appPort = appPort;
            this.mode = mode;
            this.log = log;
        }

        /// <summary>
        /// Set once the app has started and its query answer has been taken.
        /// </summary>
        public bool IsAvailable { get; private set; }

        /// <summary>
        /// Takes the running app's Steam query answer to repeat while asleep, then reports that
        /// sleep is possible.
        /// </summary>
        public async Task ServerStarted()
        {
            if (steamQueryPort > 0)
            {
                try
                {
                    snapshot = await SteamQueryClient.GetServerInfo(binding.Equals(IPAddress.Any) ? IPAddress.Loopback : binding, steamQueryPort);
                }
                catch (Exception ex)
                {
                    log.Debug($"No Steam query answer to keep while asleep: {ex.Message}");
                }
            }
            IsAvailable = steamQueryPort > 0 || appPort > 0;
            SleepReady?.Invoke(this, EventArgs.Empty);
        }

        public ActionResult Sleep()
        {
            woken = 0;
            if (steamQueryPort > 0)
            {
                queryServer = new SteamQueryServer(binding, steamQueryPort) { Responsedata = snapshot };
                if (mode != GenericModuleConfig.SleepWakeupModes.ManualWake)
                    queryServer.ServerQueryReceived += (_, _) => Wake(GenericModuleConfig.SleepWakeupModes.SteamQuery);
                if (!queryServer.InitAsync().GetAwaiter().GetResult())
                    return ActionResult.FailureReason($"Unable to listen on the Steam query port {steamQueryPort}.");
            }
            if (appPort > 0 && appPort != steamQueryPort)
            {
                packetWaiter = new UdpPacketWaiter(binding, appPort);
                if (mode == GenericModuleConfig.SleepWakeupModes.AnyTraffic)
                    packetWaiter.UDPPacketReceived += (_, _) => Wake(GenericModuleConfig.SleepWakeupModes.AnyTraffic);
                if (!packetWaiter.InitAsync().GetAwaiter().GetResult())
                    return ActionResult.FailureReason($"Unable to listen on the application port {appPort}.");
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Raised once per sleep: a query is answered with several packets, and each would wake it.
        /// </summary>
        private void Wake(GenericModuleConfig.SleepWakeupModes reason)
        {
            if (System.Threading.Interlocked.Exchange(ref woken, 1) == 0)
                Wakeup?.Invoke(this, new WakeupReasonEventArgs(reason));
        }

        public void Stop()
        {
            queryServer?.Shutdown();
            packetWaiter?.Shutdown();
            queryServer = null;
            packetWaiter = null;
        }

        public void Dispose() => Stop();
    }
}
