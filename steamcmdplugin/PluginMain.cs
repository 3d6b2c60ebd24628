/*
 * Hosts the SteamCMD helper inside the plugin framework. The constructor only stores injected
 * services and loads settings, while InitAsync builds the Steamcmdhelper, loads its apps,
 * registers it as a feature and returns the web methods. Because plugin is only assigned in
 * InitAsync, the members that read it use null-conditional access. The HasCurrentApp predicate
 * gates the scheduled events and task, and CheckForUpdates turns the helper's tri-state result
 * into one of two events.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public sealed class PluginMain : AMPPlugin, IDisposable, IConditionalSettingVisibility
    {
        private readonly IRunningTasksManager tasks;
        private readonly ILogger logger;
        private readonly IPlatformInfo platform;
        private readonly IFeatureManager features;
        private readonly IPluginMessagePusher messages;
        private readonly IAMPInstanceInfo info;
        private readonly SteamCMDSettings settings;
        private readonly ModuleShared.IStoreConfigProvider storeConfig;

        public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features, IPluginMessagePusher messages, IAMPInstanceInfo info, IApplicationWrapper app)
        {
            tasks = taskManager;
            logger = log;
            platform = currentPlatform;
            this.features = features;
            this.messages = messages;
            this.info = info;
            settings = config.Load<SteamCMDSettings>();
            // storeConfig is null when the wrapper does not implement IStoreConfigProvider, and
            // GetHiddenSettingSections treats that like a store without workshop support.
            storeConfig = app as ModuleShared.IStoreConfigProvider;
        }

        private Steamcmdhelper plugin;

        public override IEnumerable<SettingStore> SettingStores => new[] { settings };

        public override bool HasFrontendContent => true;

        /// <summary>
        /// The ScheduleableEvent and ScheduleableTask attributes below refer to this method by the
        /// string "HasCurrentApp", and the context object is cast to PluginMain.
        /// </summary>
        private static bool HasCurrentApp(object context) => ((PluginMain)context).plugin?.CurrentApp != null;

        public IEnumerable<SettingSectionStore> GetHiddenSettingSections()
        {
            // When no current app exists, hide these sections
            if (plugin?.CurrentApp == null)
            {
                yield return settings.SteamUpdateSettings;
                // Steam Workshop is only relevant with Steam store
                if (storeConfig?.StoresSupported.HasFlag(ModuleShared.SupportedStores.SteamWorkshop) != true)
                    yield return settings.SteamWorkshop;
            }
        }

        public override async Task<WebMethodsBase> InitAsync()
        {
            plugin = new Steamcmdhelper(platform, info, tasks, logger, messages, settings);
            // Apps are loaded before the helper is registered, so registration sees the populated
            // app list.
            await plugin.LoadApps(info.IsShared);
            features.RegisterFeature(plugin);
            return new WebMethods(tasks, logger, plugin);
        }

        [ScheduleableEvent("An update is available via SteamCMD", typeof(PluginMain), "HasCurrentApp")]
        public event EventHandler<EventArgs> UpdateAvailable;
        [ScheduleableEvent("An update is NOT available via SteamCMD", typeof(PluginMain), "HasCurrentApp")]
        public event EventHandler<EventArgs> UpdateNotAvailable;

        [ScheduleableTask("Check for available updates via SteamCMD", "Application", null, false, false, "HasCurrentApp")]
        public async Task CheckForUpdates()
        {
            try
            {
                var available = await plugin.CheckForUpdates();
                // available is a nullable bool, and null raises neither event.
                if (available == true)
                {
                    UpdateAvailable?.Invoke(this, EventArgs.Empty);
                }
                else if (available == false)
                {
                    UpdateNotAvailable?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged rather than passed to the scheduler, including the
                // NullReferenceException thrown when this runs before InitAsync.
                logger.WriteException(ex);
            }
        }

        public void Dispose()
        {
            plugin?.Dispose();
        }
    }
}
