using System.Linq.Expressions;
using SQLite;

namespace ModuleShared;

public interface IAMPInstanceInfo
{
    Guid InstanceId { get; }
    string InstanceName { get; }
    bool InstanceIsManaged { get; }
    Version AMPVersion { get; }
    string AMPBuild { get; }
    AMPReleaseStreams ReleaseStream { get; }
    bool IsShared { get; }
    string InstanceDirectory { get; }
    bool CommercialUsageAllowed { get; }
    bool CommercialUsageBypass { get; }
    string InstanceURI { get; }
    string LongBrandName { get; }
    string ShortBrandName { get; }
    IEnumerable<LicenceFeatures> LicencedFeatures { get; }
    int Port { get; }
    bool HasFeature(LicenceFeatures Feature);
    string ModuleName { get; }
    bool AnalyticsEnabled { get; }
}

public interface IPlatformInfo
{
    int InstalledRAMMB { get; }
    string PlatformName { get; }
    ProcessorInfo CPUInfo { get; }
    SupportedOS OS { get; }
    Architecture SystemType { get; }
    VirtualizationType Virtualization { get; }
    bool DockerNetworkIsHostMode { get; }
    bool HasMemoryLimit { get; }
    long GetFreeDiskSpaceMB(string baseDirectory = null);
    int GetFreeRAMMB();
    int GetLoadAvg();
    int GetThreadQueueLength();
}

public interface IFeatureManager
{
    bool GetFeatureIsAvailable<T>() where T : class;
    Task<bool> PostLoadPluginAsync(IApplicationWrapper app, string PluginName, bool LoadWebContent = true);
    void RegisterFeature<T>(T Obj) where T : class;
    T RequestFeature<T>() where T : class;
}

public interface IAuditLogEntry
{
    DateTime Timestamp { get; }
    string Source { get; }
    string User { get; }
    string Category { get; }
    string Message { get; }
}

public interface IAuditLog
{
    void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "");
    void AddAuditLogEntry(Enum Category, string Message = "");
    IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count);
    IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters);
}

public interface IPermissionsTreeNode
{
    string Name { get; set; }
    string DisplayName { get; set; }
    string Description { get; set; }
    IPermissionsTreeNode Parent { get; set; }
    IList<IPermissionsTreeNode> Children { get; set; }
    IPermissionsTreeNode this[string key] { get; set; }
    string Node { get; set; }
    bool ContainsNode(string node);
    void UpdateHeirarchy();
    bool Remove(string node);
}

public interface ICacheProvider<TKey, TValue>
{
    void Add(TKey key, TValue value, TimeSpan? expiry = null);
    bool TryGetValue(TKey key, out TValue value);
    void Invalidate(TKey key);
    void Clear();
}

/// <summary>
/// The web session of the request being served; AmpSession.Current holds it.
/// </summary>
public interface IWebSession
{
    Guid UserId { get; }
    string Username { get; }
    string LastInvokedMethod { get; }
    string PreferredLocale { get; }
    Guid? RemoteAuthToken { get; }
}

/// <summary>
/// Loads a settings store, or its defaults when none is kept yet; the core keeps it, and saves
/// it when it changes unless ReadOnly.
/// </summary>
public interface IConfigSerializer
{
    T Load<T>(string Name = "", bool ReadOnly = false) where T : SettingStore, new();
}

/// <summary>
/// Pushes a message to the users of the panel.
/// </summary>
public interface IPluginMessagePusher
{
    void Push(string Message, int Expires = 5, string RequiredPermission = null);
    void Push(string Message, object Parameters, int Expires, string RequiredPermission = null);
    void Push(string Message, object Parameters, MessageIntent Intent, int Expires = 5, string RequiredPermission = null);
}

/// <summary>
/// The instance's record store. Get fills the children of a record's [OneToMany] lists.
/// </summary>
public interface IDataStoreProvider
{
    void RegisterRecordType<T>() where T : new();
    TableQuery<T> Table<T>() where T : new();
    IEnumerable<T> Get<T>() where T : new();
    void Add<T>(T record);
    void AddRange<T>(IEnumerable<T> records);
    void Update<T>(T record);
    void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new();
}

public interface IHasReadableConsole
{
    event EventHandler<CancelableEventArgs<ConsoleEntry>> ConsoleOutputReceived;
    IEnumerable<ConsoleEntry> GetEntriesSince(DateTime? Timestamp = null);
}

/// <summary>
/// Tick is called by the core on a regular interval.
/// </summary>
public interface IUpdateInterval
{
    void Tick(object sender, EventArgs e);
}

public interface IReportMetrics
{
    IDictionary<string, MetricInfo> Metrics { get; }
}

public interface IQuiescable
{
    bool BackupRequiresServerStop { get; }
}

public interface IConditionalSettingVisibility
{
    IEnumerable<SettingSectionStore> GetHiddenSettingSections();
}

/// <summary>
/// Everything a module's or plugin's web methods need comes from their own class; the core finds
/// the [JSONMethod] methods on it.
/// </summary>
public abstract class WebMethodsBase
{
}

public class UpdateAvailableEventArgs : EventArgs
{
}

public static class DebugFlags
{
}

/// <summary>
/// Glob patterns, where * is any run of characters and ? is one character.
/// </summary>
public static class Wildcard
{
    public static System.Text.RegularExpressions.Regex ToRegex(string pattern) =>
        new("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
}

/// <summary>
/// A plug-in that performs an application's update for it (the generic module's DelegateToPlugin
/// stage), registered as a feature.
/// </summary>
public interface IUpdateProvider
{
    ActionResult Update(IDictionary<string, string> backing, SettingStore settings);
}
