// The example host: the part of the core that loads a module and its plug-ins, hands them the
// contracts, and lets a user call their web methods and scheduleable tasks from standard input.
using System.Reflection;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;

namespace PluginHost;

public class Host
{
    public readonly UnityContainer Container = new();
    public readonly List<PluginBase> Parts = new();
    public readonly List<object> Targets = new();
    public IApplicationWrapper App { get; private set; }
    private readonly TextWriter output;
    private readonly string instanceDirectory;

    public Host(string instanceDirectory, TextWriter output)
    {
        this.output = output;
        this.instanceDirectory = instanceDirectory;
        // The parts' data files (Plugins/<name>/...) are put in the instance directory, where the
        // parts look for them, unless the instance already has its own.
        var shipped = Path.Combine(AppContext.BaseDirectory, "Plugins");
        if (Directory.Exists(shipped))
            foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(instanceDirectory, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (!File.Exists(target)) File.Copy(file, target);
            }
        var os = MiniPlatformInfo.GetOS();
        var log = new ConsoleLogger(os);
        Utilities.SetDefaultLogger(log);
        Container.RegisterInstance<ILogger>(log);
        Container.RegisterInstance(os);
        Container.RegisterInstance<IPlatformInfo>(new MiniPlatformInfo());
        Container.RegisterInstance<IFeatureManager>(new EmbeddedFeatureManager(Container));
        Container.RegisterInstance<IRunningTasksManager>(new HostTaskManager());
        Container.RegisterInstance<IConfigSerializer>(new JsonConfigSerializer(instanceDirectory, () => Container.Resolve<IAMPInstanceInfo>()));
        Container.RegisterInstance<IPluginMessagePusher>(new PrintingMessagePusher(output));
        Container.RegisterInstance<SylaLor.Authentication.IAuthenticationProvider>(new FileAuthenticationProvider(instanceDirectory));
        Container.RegisterInstance<IDataStoreProvider>(new SqliteDataStore(Path.Combine(instanceDirectory, "datastore.db")));
    }

    /// <summary>
    /// Builds the module, then the plug-ins in dependency order, and initialises them as the core does.
    /// </summary>
    public async Task LoadAsync(string moduleName, params string[] pluginNames)
    {
        // No licence features: whatever a licence grants stays off in this host.
        Container.RegisterInstance<IAMPInstanceInfo>(new AMPInstanceInfo(Guid.NewGuid(), "PluginHost", false, new Version(1, 0), AMPReleaseStreams.Mainline,
            "http://127.0.0.1:8080/", moduleName, InstanceDirectory: instanceDirectory));

        var module = (AppModule)Container.Resolve(FindPart(moduleName, typeof(AppModule)));
        var (app, moduleMethods) = await module.InitAsync();
        App = app;
        Container.RegisterInstance(app);
        Parts.Add(module);
        Targets.AddRange(new object[] { module, app, moduleMethods });

        var plugins = pluginNames.Select(n => (AMPPlugin)Container.Resolve(FindPart(n, typeof(AMPPlugin)))).ToList();
        foreach (var plugin in DependencyOrder(plugins))
        {
            Parts.Add(plugin);
            Targets.Add(plugin);
            Targets.Add(await plugin.InitAsync());
        }

        foreach (var part in Parts)
            await part.PostInitAsync();

        foreach (var target in Targets.Where(t => t != null).Distinct())
            WatchEvents(target);
        if (app is IHasReadableConsole console)
            console.ConsoleOutputReceived += (_, e) => output.WriteLine($"console: {e.Data.Contents}");
    }

    private static Type FindPart(string name, Type baseType)
    {
        var assembly = Assembly.Load(name);
        return assembly.GetTypes().First(t => !t.IsAbstract && baseType.IsAssignableFrom(t));
    }

    private static IEnumerable<AMPPlugin> DependencyOrder(List<AMPPlugin> plugins)
    {
        var done = new HashSet<string>();
        var ordered = new List<AMPPlugin>();
        void Visit(AMPPlugin p)
        {
            if (!done.Add(p.Name)) return;
            foreach (var dep in p.Dependencies)
                if (plugins.FirstOrDefault(o => o.Name == dep) is { } d) Visit(d);
            ordered.Add(p);
        }
        plugins.ForEach(Visit);
        return ordered;
    }

    private void WatchEvents(object target)
    {
        var events = target.GetType().GetInterfaces().SelectMany(i => i.GetEvents()).Concat(target.GetType().GetEvents())
            .Where(e => e.GetCustomAttribute<ScheduleableEventAttribute>() != null);
        foreach (var ev in events.GroupBy(e => e.Name).Select(g => g.First()))
        {
            var printer = new EventPrinter(ev.Name, output);
            ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType!, printer, typeof(EventPrinter).GetMethod(nameof(EventPrinter.Raised))!));
        }
    }

    private class EventPrinter(string name, TextWriter output)
    {
        public void Raised(object sender, EventArgs e) => output.WriteLine($"event {name} {Json(e)}");
    }

    public static string Json(object value) => JsonConvert.SerializeObject(value, new JsonSerializerSettings
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Converters = { new EnumNameConverter() },
        Error = (_, e) => e.ErrorContext.Handled = true,
    });

    /// <summary>
    /// Writes an enum value under the name ToString gives it, the first of its names.
    /// </summary>
    private class EnumNameConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType.IsEnum;
        public override bool CanRead => false;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value.ToString());
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();
    }

    public void Tick()
    {
        foreach (var target in Targets.OfType<IUpdateInterval>().Distinct())
            target.Tick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Calls a [JSONMethod] of the web methods, a [ScheduleableTask] of the app or a plug-in, or
    /// one of the app's lifecycle methods (Start, Stop, Restart, Kill, Update, Sleep), binding the
    /// JSON object's members to the parameters by name.
    /// </summary>
    public async Task<object> CallAsync(string methodName, JObject args)
    {
        var found = Targets.Where(t => t != null)
            .SelectMany(t => t.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Select(m => (t, m)))
            .Where(p => p.m.Name == methodName && (p.m.GetCustomAttribute<JSONMethodAttribute>() != null || p.m.GetCustomAttribute<ScheduleableTaskAttribute>() != null
                || (p.t == App && typeof(IApplicationWrapper).GetMethod(methodName) != null)))
            // Where a web method and a task share a name, the one whose parameters the arguments name wins.
            .OrderByDescending(p => p.m.GetParameters().Count(q => args.GetValue(q.Name!, StringComparison.OrdinalIgnoreCase) != null))
            .FirstOrDefault();
        if (found.m == null)
            throw new MissingMethodException($"No web method or scheduleable task named {methodName}");

        var values = found.m.GetParameters().Select(p =>
            args.GetValue(p.Name!, StringComparison.OrdinalIgnoreCase) is { } token ? token.ToObject(p.ParameterType)
            : p.HasDefaultValue ? p.DefaultValue
            : p.ParameterType == typeof(TriggerInfo) ? new TriggerInfo { Id = "PluginHost", Description = "Called from the host" }
            : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();

        object result = found.m.Invoke(found.m.IsStatic ? null : found.t, values);
        if (result is Task task)
        {
            await task;
            result = found.m.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        }
        return result;
    }
}
