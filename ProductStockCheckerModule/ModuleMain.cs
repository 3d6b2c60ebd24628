/*
 * Entry point the host constructs with its services. InitAsync must run first: it builds the
 * StockChecker that both the returned WebMethods and every later Tick use. The returned AppWrapper
 * is a fresh instance that does not hold the checker. Each update interval then calls Tick, which
 * runs a pass over all saved searches.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleShared;

namespace ProductStockCheckerModule
{
    public class ModuleMain : AppModule, IUpdateInterval
    {
        private readonly ILogger log;
        private readonly IConfigSerializer config;
        private readonly SupportedOS currentPlatform;
        private readonly IRunningTasksManager taskManager;
        private readonly IDataStoreProvider datastore;
        private StockChecker stockChecker;

        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IPluginMessagePusher Message, IFeatureManager Features, IDataStoreProvider datastore)
        {
            this.log = log;
            this.config = config;
            this.currentPlatform = currentPlatform;
            this.taskManager = taskManager;
            this.datastore = datastore;
            this.Message = Message;
            this.Features = Features;
        }

        public override bool HasFrontendContent => false;
        public override IEnumerable<SettingStore> SettingStores => Array.Empty<SettingStore>();
        public IPluginMessagePusher Message { get; }
        public IFeatureManager Features { get; }

        /// <summary>
        /// Shares one StockChecker between the web methods and Tick, so both see the same datastore
        /// and the same StockStatusChange subscribers.
        /// </summary>
        public override Task<(IApplicationWrapper appWrapper, WebMethodsBase wm)> InitAsync()
        {
            stockChecker = new StockChecker(datastore, log, Message);
            return Task.FromResult((new AppWrapper() as IApplicationWrapper, new WebMethods(stockChecker) as WebMethodsBase));
        }

        public override async Task PostInitAsync()
        {
        }

        /// <summary>
        /// Called on each update interval. Every call runs a full pass over all saved searches; a
        /// pass that starts while another is running waits for it.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            // The null-conditional makes any tick that arrives before InitAsync has created the
            // checker do nothing.
            stockChecker?.ProcessTasks();
        }
    }
}
