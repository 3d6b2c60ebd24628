// The contracts the core supplies to modules and plug-ins, in their plainest working form.
using System.Linq.Expressions;
using System.Reflection;
using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using SylaLor.Authentication;
using SQLiteNetExtensions.Attributes;

namespace PluginHost;

/// <summary>
/// One JSON file per settings store in the instance directory: defaults when it is absent,
/// written when first loaded and again whenever a setting is modified. A setting marked
/// [RequiresFeatures] keeps its default unless the instance has every feature it names.
/// </summary>
public class JsonConfigSerializer(string directory, Func<IAMPInstanceInfo> instance) : IConfigSerializer
{
    public T Load<T>(string Name = "", bool ReadOnly = false) where T : SettingStore, new()
    {
        string file = Path.Combine(directory, (string.IsNullOrEmpty(Name) ? typeof(T).FullName : Name) + ".json");
        // Replace: a list in the file stands as written instead of being added to the defaults.
        var store = File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }) ?? new T() : new T();
        var defaults = new T().Sections;
        foreach (var (name, section) in store.Sections)
            foreach (var field in section.GetType().GetFields())
                if (field.GetCustomAttribute<RequiresFeaturesAttribute>() is { } gate && !gate.Features.All(instance().HasFeature))
                    field.SetValue(section, field.GetValue(defaults[name]));
        if (!ReadOnly)
        {
            void Save() => File.WriteAllText(file, JsonConvert.SerializeObject(store, Formatting.Indented));
            if (!File.Exists(file)) Save();
            store.SettingModified += (_, _) => Save();
        }
        return store;
    }
}

public class PrintingMessagePusher(TextWriter output) : IPluginMessagePusher
{
    public void Push(string Message, int Expires = 5, string RequiredPermission = null) => output.WriteLine($"message: {Message}");

    public void Push(string Message, object Parameters, int Expires, string RequiredPermission = null) => output.WriteLine($"message: {Message} {Host.Json(Parameters)}");

    public void Push(string Message, object Parameters, MessageIntent Intent, int Expires = 5, string RequiredPermission = null) => output.WriteLine($"message ({Intent}): {Message} {Host.Json(Parameters)}");
}

/// <summary>
/// One sqlite database in the instance directory. Get fills each record's [OneToMany] list with
/// the rows whose [ForeignKey] points at it, and Add sets a zero foreign key from the record's
/// [ManyToOne] object.
/// </summary>
public class SqliteDataStore(string path) : IDataStoreProvider
{
    private readonly SQLiteConnection db = new(path);

    public void RegisterRecordType<T>() where T : new()
    {
        lock (db) db.CreateTable<T>();
    }

    public TableQuery<T> Table<T>() where T : new() => db.Table<T>();

    public IEnumerable<T> Get<T>() where T : new()
    {
        lock (db)
        {
            var rows = db.Table<T>().ToList();
            foreach (var list in typeof(T).GetProperties().Where(p => p.GetCustomAttribute<OneToManyAttribute>() != null))
            {
                var childType = list.PropertyType.GetGenericArguments()[0];
                var foreignKey = childType.GetProperties().First(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == typeof(T));
                var map = db.GetMapping(childType);
                var children = db.Query(map, $"select * from \"{map.TableName}\"");
                foreach (var row in rows)
                {
                    var key = db.GetMapping(typeof(T)).PK.GetValue(row);
                    var mine = (System.Collections.IList)Activator.CreateInstance(list.PropertyType)!;
                    foreach (var child in children.Where(c => Equals(foreignKey.GetValue(c), key)))
                        mine.Add(child);
                    list.SetValue(row, mine);
                }
            }
            return rows;
        }
    }

    public void Add<T>(T record)
    {
        lock (db)
        {
            foreach (var parent in typeof(T).GetProperties().Where(p => p.GetCustomAttribute<ManyToOneAttribute>() != null))
            {
                var foreignKey = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == parent.PropertyType);
                if (parent.GetValue(record) is { } value && foreignKey != null && Equals(foreignKey.GetValue(record), 0))
                    foreignKey.SetValue(record, db.GetMapping(parent.PropertyType).PK.GetValue(value));
            }
            db.Insert(record);
        }
    }

    public void AddRange<T>(IEnumerable<T> records)
    {
        lock (db) db.InsertAll(records);
    }

    public void Update<T>(T record)
    {
        lock (db) db.Update(record);
    }

    public void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new()
    {
        lock (db) db.Table<T>().Delete(predicate);
    }
}

/// <summary>
/// Stand-in for the core's sign-in: "user:token:permission,permission" lines in users.txt in the
/// instance directory. A permission may use * and ?; a node is "Enum type.Value", or the enum's
/// [PermissionNodeName] and the value.
/// </summary>
public class FileAuthenticationProvider(string directory) : IAuthenticationProvider
{
    public Task<AuthenticationResponse> Authenticate(IWebSession Session, string Username, string Password, string Token, bool RememberMe)
    {
        var file = Path.Combine(directory, "users.txt");
        var entry = (File.Exists(file) ? File.ReadAllLines(file) : []).Select(l => l.Split(':', 3))
            .FirstOrDefault(p => p.Length >= 2 && p[0] == Username && p[1] == (Token ?? Password));
        return Task.FromResult(entry == null
            ? new AuthenticationResponse { Result = AuthenticationResult.Failure, Reason = "Unknown user or token", Permissions = [] }
            : new AuthenticationResponse { Result = AuthenticationResult.Success, Permissions = entry.Length > 2 ? [.. entry[2].Split(',', StringSplitOptions.RemoveEmptyEntries)] : [] });
    }

    public bool? CalculatePermissionState(Enum Node, IEnumerable<string> Permissions)
    {
        var prefix = Node.GetType().GetCustomAttribute<PermissionNodeNameAttribute>()?.NodeName ?? Node.GetType().Name;
        return Permissions.Any(p => Wildcard.ToRegex(p).IsMatch($"{prefix}.{Node}")) ? true : null;
    }
}

/// <summary>
/// The core's task list, kept in memory: a task it hands out raises its state and progress events
/// (EnableUpdates) unless it is hidden, and is dropped when it ends.
/// </summary>
public class HostTaskManager : IRunningTasksManager
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, RunningTask> tasks = new();

    public RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false)
    {
        var task = new RunningTask(this) { Name = Name, Description = Description, Id = WithId ?? Guid.NewGuid(), IsCancellable = Cancellable, IsIndeterminate = Indeterminate, IsPrimaryTask = PrimaryTask, HideFromUI = Hidden, DontPropagate = DontPropagate };
        task.EnableUpdates();
        tasks[task.Id] = task;
        return task;
    }

    public ActionResult DismissAll(Guid userId, bool otherUsers = false)
    {
        tasks.Clear();
        return ActionResult.Success;
    }

    public RunningTask GetTaskByID(Guid Id) => tasks.GetValueOrDefault(Id);

    public void PushTaskUpdates(RunningTask Task, bool RateLimit = false)
    {
    }

    public void RemoveTask(RunningTask Task) => tasks.TryRemove(Task.Id, out _);
}
