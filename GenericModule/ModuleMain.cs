using ModuleShared;
using Newtonsoft.Json;
using steamcmdplugin;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GenericModule
{
    /// <summary>
    /// The settings come from the config serializer; the settings manifest (a list of
    /// DynamicSettingSpec) and the config files to write (a list of MetaConfigFile) from
    /// GenericModule.SettingsManifest.json and GenericModule.MetaConfigs.json in the instance
    /// directory.
    /// </summary>
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule
    {
        internal readonly ILogger log;
        internal readonly IPlatformInfo platform;
        internal readonly IRunningTasksManager taskManager;
        internal readonly GenericModuleConfig Settings;
        private readonly IFeatureManager features;
        private GenericApp app;
        private Steamcmdhelper.AppInfo defaultSteamApp;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IFeatureManager features, IAMPInstanceInfo instanceInfo)
        {
            this.log = log;
            this.platform = platform;
            this.taskManager = taskManager;
            this.features = features;
            Settings = config.Load<GenericModuleConfig>();
            DynamicSettingSpecs = LoadList<DynamicSettingSpec>(Path.Combine(instanceInfo.InstanceDirectory, "GenericModule.SettingsManifest.json"));
            MetaConfigFiles = LoadList<MetaConfigFile>(Path.Combine(instanceInfo.InstanceDirectory, "GenericModule.MetaConfigs.json")) ?? new();
        }

        /// <summary>
        /// An absent file is an empty list; one that cannot be read is null.
        /// </summary>
        private List<T> LoadList<T>(string path)
        {
            if (!File.Exists(path))
                return new();
            try
            {
                return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path));
            }
            catch (JsonException ex)
            {
                log.Error($"Unable to read {path}: {ex.Message}");
                return null;
            }
        }

        internal IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; }

        internal IEnumerable<MetaConfigFile> MetaConfigFiles { get; }

        /// <summary>
        /// The values of the manifest's settings: the App.AppSettings the Required check reads.
        /// </summary>
        internal IDictionary<string, string> Backing => Settings.App.AppSettings;

        internal Steamcmdhelper Steam { get; private set; }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new GenericApp(this);
            Application = app;
            APIMethods = null;
        }

        public override void PostInit()
        {
            Steam = features.RequestFeature<Steamcmdhelper>();
            if (Steam != null)
            {
                defaultSteamApp = Steam.CurrentApp;
                Steam.WorkingDirectory ??= Settings.App.BaseDirectory;
                Steam.UpdateProgressChange += app.ProgressChange;
                Steam.SteamCMDConsoleOutput += (s, e) => app.InjectOutput("SteamCMD", e.Data);
            }
            app.UpdateProvider = features.RequestFeature<IUpdateProvider>();
            Settings.SettingModified += (s, e) => app.SetupHandlers();
        }

        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(Settings);

        internal void SaveChanges() => Settings.NotifySettingModified(this, new SettingModifiedEventArgs("GenericModule", "App", Settings.App));

        /// <summary>
        /// Puts back the Steam helper's app after a SteamCMD stage replaced it.
        /// </summary>
        internal void SetCurrentApp()
        {
            if (Steam != null)
                Steam.CurrentApp = defaultSteamApp;
        }

        /// <summary>
        /// Writes every config file from the settings: kvp lines, ini sections, a JSON object of
        /// key/values (sections as nested objects), or the file's template filled with the settings.
        /// </summary>
        internal void WriteMetaconfigs()
        {
            foreach (var file in MetaConfigFiles)
            {
                var path = Path.Combine(Settings.App.RootDir, Settings.App.GetTemplatedValue(file.ConfigFile, platform.OS));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                var content = string.IsNullOrEmpty(file.ConfigFileTemplate)
                    ? Render(file)
                    : Settings.App.GetTemplatedValue(File.ReadAllText(Path.Combine(Settings.App.RootDir, file.ConfigFileTemplate)), platform.OS);
                File.WriteAllText(path, content, file.GetEncoding());
            }
        }

        private string Render(MetaConfigFile file)
        {
            var sections = (file.Subsections?.Count > 0 ? file.Subsections : [new MetaConfigSubsection { Heading = "", SettingMappings = new(), AutoMap = file.AutoMap }])
                .Select(s => (s.Heading, Values: Values(s, file.AutoMap))).ToList();
            if (file.GetConfigType() == "jsonkvp")
            {
                var json = new JObject();
                foreach (var (heading, values) in sections)
                {
                    var target = string.IsNullOrEmpty(heading) ? json : (JObject)(json[heading] ??= new JObject());
                    foreach (var (key, value) in values)
                        target[key] = value;
                }
                return json.ToString();
            }
            var text = new StringBuilder();
            foreach (var (heading, values) in sections)
            {
                if (!string.IsNullOrEmpty(heading) && file.GetConfigType() != "kvp")
                    text.AppendLine(string.Format(file.ConfigHeaderFormat, heading));
                foreach (var (key, value) in values)
                    text.AppendLine(string.Format(file.ConfigFormat, key, value));
            }
            return text.ToString();
        }

        /// <summary>
        /// A section's keys: its explicit mappings (file key to setting), then with AutoMap every
        /// setting marked for config files under its parameter name.
        /// </summary>
        private List<(string Key, string Value)> Values(MetaConfigSubsection section, bool fileAutoMap)
        {
            var values = (section.SettingMappings ?? new()).Select(m => (m.Key, Value(m.Value))).ToList();
            if (section.AutoMap || fileAutoMap)
                values.AddRange((DynamicSettingSpecs ?? []).Where(s => s.IncludeInConfigFile && !values.Any(v => v.Key == s.ParamFieldName))
                    .Select(s => (s.ParamFieldName, Value(s.FieldName))));
            return values;
        }

        private string Value(string fieldName) => Backing.TryGetValue(fieldName, out var value) ? value
            : DynamicSettingSpecs?.FirstOrDefault(s => s.FieldName == fieldName)?.DefaultValue ?? "";
    }
}
