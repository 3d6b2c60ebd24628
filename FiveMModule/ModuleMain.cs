/*
 * Connects the module to the host. The constructor loads FiveMConfig once, Init builds a FiveMApp
 * and WebMethods, and SettingStores exposes that same settings object as the module's only setting
 * store.
 */
using System.Collections.Generic;
using ModuleShared;

namespace FiveMModule
{
    public class ModuleMain : AppModule
    {
        private readonly ILogger log;
        private readonly IPlatformInfo platform;
        private readonly IRunningTasksManager taskManager;
        private readonly IPluginMessagePusher messages;
        private readonly FiveMConfig settings;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages)
        {
            this.log = log;
            this.platform = platform;
            this.taskManager = taskManager;
            this.messages = messages;
            // Loaded once here, and shared by the app and SettingStores.
            this.settings = config.Load<FiveMConfig>();
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            Application = new FiveMApp(settings, log, platform, taskManager, messages);
            APIMethods = new WebMethods();
        }

        public override bool HasFrontendContent => true;

        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);
    }
}
