/*
 * Gathers CPU, memory and user-count figures from the hosted application, together with any extra
 * metrics it reports, and sends them over UDP as a signed metrics packet to a fixed host and port.
 * Nothing is sent until InitAsync has connected the socket and started the reporting timer. After
 * that a report goes out on every timer tick and on every application state change. One lock
 * serialises sends with socket setup and Dispose, so two reports never write at once and none uses
 * a disposed client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Timers;

namespace ModuleShared
{
    public sealed class MetricsInfoPublisher : IDisposable
    {
        private readonly IApplicationWrapper app;
        private readonly IHasSimpleUserList userList;
        private readonly IPlatformInfo platform;
        private readonly IAMPInstanceInfo instance;
        private readonly ILogger log;

        private readonly string host;
        private readonly int port;
        private readonly string PSK;
        private readonly int reportingInterval;
        private UdpClient client;
        private bool MetricsSetup;
        private readonly object sendLock = new object();

        public MetricsInfoPublisher(IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instance, ILogger log, string Host, int Port,
            string HMAKPSK, int ReportingInterval = 5000)
        {
            this.app = app;
            // The application must also expose a user list; otherwise construction fails with
            // ArgumentException.
            this.userList = app as IHasSimpleUserList ?? throw new ArgumentException("App must have a user list");
            this.platform = platform;
            this.instance = instance;
            this.log = log;
            this.host = Host;
            this.port = Port;
            this.PSK = HMAKPSK;
            // The interval is clamped to at least 500 ms, so 200 becomes 500 while the default of
            // 5000 is kept.
            this.reportingInterval = Math.Max(ReportingInterval, 500);
            // State changes trigger an immediate report, but UpdateMetrics ignores them until
            // InitAsync has succeeded.
            app.StateChanged += app_StateChanged;
        }

        private void app_StateChanged(object sender, ApplicationStateChangeEventArgs e)
        {
            UpdateMetrics();
        }

        /// <summary>
        /// Has the standard event-handler shape, so it can be attached to any EventHandler event to
        /// force a report.
        /// </summary>
        public void ScheduleHandler(object sender, System.EventArgs e)
        {
            this.UpdateMetrics();
        }

        public async Task<bool> InitAsync()
        {
            try
            {
                lock (sendLock)
                {
                    client = new UdpClient() ;
                    client.ExclusiveAddressUse = false;
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Connecting a UDP socket only fixes its default destination, so later Send
                    // calls need no endpoint.
                    client.Connect(host, port);
                }                
                log.Info($"Metrics publishing is enabled at udp://{host}:{port}.");
                // Set only once the socket is ready, so reports triggered earlier are dropped
                // instead of sent on a missing client.
                this.MetricsSetup = true;
                var timer = new System.Timers.Timer(this.reportingInterval);
                timer.Elapsed += (s, e) => this.UpdateMetrics();
                timer.Start();
                return true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to set up metrics publishing at udp://{host}:{port}");
                log.WriteException(e);
                return false;
            }
        }

        public void UpdateMetrics()
        {
            if (!this.MetricsSetup) return;
            if (app.State == ApplicationState.Indeterminate) return;
            lock (sendLock)
            {
                // Dispose sets the client to null under the same lock, so any report started after
                // disposal stops here.
                if (this.client == null) return;
                try
                {
                    var appCPU = app.GetCPUUsage();
                    var appMem = app.GetRAMUsage();
                    var maxMem = app.MaxRAMUsage;
                    // When the application reports a maximum of 0, installed RAM is used as the
                    // ceiling, which keeps the memory percentage from always being 0.
                    if (maxMem == 0) maxMem = this.platform.InstalledRAMMB;

                    var currentUsers = userList?.Users.Count ?? 0;
                    var maxUsers = userList?.MaxUsers ?? 0;

                    var appCPUColor = "#239B2D";
                    var appCPUColor2 = "#239B2D";
                    var appCPUColor3 = "#FFF";

                    // A CPU model name that contains a particular substring, compared ignoring
                    // case, switches the CPU metric to a second colour set.
                    if (this.platform.CPUInfo.ModelName.Contains("Ryzen", StringComparison.OrdinalIgnoreCase))
                    {
                        appCPUColor = "#A8221A";
                        appCPUColor2 = "#A8221A";
                        appCPUColor3 = "#FFF";
                    }

                    var metrics = new Dictionary<string, MetricInfo>()
                    {
                        {
                            "CPU Usage", new MetricInfo
                            {
                                RawValue = appCPU,
                                MaxValue = 100,
                                Color = appCPUColor,
                                Color2 = appCPUColor2,
                                Color3 = appCPUColor3,
                                Units = "%"
                            }
                        },
                        {
                            "Memory Usage", new MetricInfo
                            {
                                RawValue = appMem,
                                MaxValue = maxMem,
                                Color = "#246BA0",
                                Color3 = "#FFF",
                                Units = "MB"
                            }
                        },
                        {
                            "Active Users", new MetricInfo
                            {
                                RawValue = currentUsers,
                                MaxValue = maxUsers,
                                Color = "#7B249E",
                                Color3 = "#FFF",
                            }
                        }
                    };

                    if (app is IReportMetrics extraMetrics)
                    {
                        if (extraMetrics.Metrics != null)
                        {
                            // Extra metrics from the application are merged into the three
                            // built-in ones, all keyed by display name.
                            metrics.AddRange(extraMetrics.Metrics);
                        }
                    }   
                    // Uptime is cut to whole seconds by the conversion.
                    var mip = new MetricsInfoPacket(this.instance.InstanceId, app.State, metrics, SimpleTimespan.FromTimespan(app.Uptime));
                    var data = mip.GetBytes(this.PSK);
                    this.client.Send(data, data.Length);
                }
                catch (Exception e)
                {
                    log.Debug("Exception posting server metrics.");
                    // A failure in one report is logged at debug level and swallowed, so later
                    // ticks still send.
                    log.WriteException(e);
                }
            }
        }

        public void Dispose()
        {
            lock (sendLock)
            {
                this.client?.Dispose();
                this.client = null;
            }
        }
    }
}
