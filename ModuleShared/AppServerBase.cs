/*
 * Supplies the shared machinery for a hosted application process: lifecycle state with change
 * notification, a short console backscroll, process metrics and routing of output lines to handler
 * methods found by reflection. The constructor scans the concrete type for methods marked with
 * MessageHandlerAttribute and registers them per regex. ProcessOutput later matches each output
 * line against those regexes, trying async handlers before sync ones. Setting State raises
 * StateChanged, which WaitForStateAsync listens to. Console entries pass through
 * ConsoleOutputReceived, whose handlers can veto them, before entering the buffer under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ModuleShared;

public abstract class AppServerBase {
    /// <summary>
    /// Shape every synchronous handler method must have: one Match argument and a bool result,
    /// which ProcessOutput returns as its handled flag unless the method's attribute allows other
    /// handlers.
    /// </summary>
    public delegate bool MessageHandlingDelegate(Match match);

    public delegate Task<bool> MessageHandlingDelegateAsync(Match match);
    
    private readonly ILogger log;

    /// <summary>
    /// Upper limit on entries kept in consoleLines; once the count passes it, AddConsoleEntry drops
    /// the oldest entry.
    /// </summary>
    private const int consoleBackscrollLength = 40;
    
    public virtual SupportedOS SupportedOperatingSystems { get; } = SupportedOS.Windows | SupportedOS.Linux;
    public virtual Architecture SupportedPlatforms { get; } = Architecture.x86_64;

    public virtual bool SupportsSleep => false;
    public virtual bool CanRunVirtualized => true;
    public virtual bool CanUpdateApplication => true;
    public virtual bool ReadyToUpdate => true;
    public virtual int MaxRAMUsage => 0;

    public virtual string ModuleAuthor => "CaldaNix Limited";
    
    public DateTime StartTime { get; protected set; } = DateTime.UtcNow;

    public AMPProcess ApplicationProcess { get; protected set; }

    private ApplicationState _state;

    /// <summary>
    /// Keyed by Regex instance, and Regex compares by reference. Two attributes with the same
    /// pattern text therefore get separate entries, while registering one Regex instance twice
    /// makes Add throw in the constructor.
    /// </summary>
    protected readonly Dictionary<Regex, MessageHandlingDelegate> MessageHandlers = new();
    protected readonly Dictionary<Regex, MessageHandlingDelegateAsync> AsyncMessageHandlers = new();

    /// <summary>
    /// Binds only methods taking exactly one Match and returning bool or Task&lt;bool&gt;. Other
    /// methods carrying the attribute are skipped without any error. Each attribute with a non-null
    /// Expression adds its own entry, all pointing to the same delegate bound to this instance.
    /// </summary>
    protected AppServerBase(ILogger log = null) {
        this.log = log ?? Utilities.DefaultLogger;

        MethodInfo[] methods = GetType().GetMethods(BindingFlags.Public |BindingFlags.NonPublic |BindingFlags.Instance);

        // Methods are sorted ascending by the Priority of their first attribute, with 0 used when
        // none is found, and are added to the dictionaries in that order.
        var orderedMethods = methods.Where(m => m.GetCustomAttributes<MessageHandlerAttribute>().Any()).Select(m => (method: m, attribs: m.GetCustomAttributes<MessageHandlerAttribute>()))
            .OrderBy(p => p.attribs.FirstOrDefault()?.Priority ?? 0);

        foreach((MethodInfo method, IEnumerable<MessageHandlerAttribute> attribs) in orderedMethods) {
            var parameters = method.GetParameters();
            if(parameters.Length == 1 && parameters[0].ParameterType == typeof(Match)) {
                if(method.ReturnType == typeof(Task<bool>)) {
                    MessageHandlingDelegateAsync del = method.CreateDelegate<MessageHandlingDelegateAsync>(this);

                    foreach(var attrib in attribs.Where(a => a.Expression != null)) {
                        AsyncMessageHandlers.Add(attrib.Expression, del);
                    }
                } else if(method.ReturnType == typeof(bool)) {
                    MessageHandlingDelegate del = method.CreateDelegate<MessageHandlingDelegate>(this);

                    foreach(var attrib in attribs.Where(a => a.Expression != null)) {
                        MessageHandlers.Add(attrib.Expression, del);
                    }
                }
            }
        }
    }
    
    [ScheduleableEvent("The application state changes")]
    public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;

    /// <summary>
    /// Raises StateChanged only on an actual change, passing the prior and new state, synchronously
    /// on the setting thread and before the debug log line; assigning the current value again does
    /// nothing.
    /// </summary>
    public ApplicationState State
    {
        get => _state;
        set {
            if (_state != value) {
                ApplicationState priorState = _state;
                _state = value;
                StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs(priorState, value));

                log.Debug($"Application state changed from {priorState} to {value}");
            }
        }
    }

    /// <summary>
    /// Metrics count as meaningful only in these states. Outside them, or while ApplicationProcess
    /// is null, every metric getter returns 0 and Uptime returns a zero TimeSpan.
    /// </summary>
    protected static List<ApplicationState> ValidStates { get; } =
        [ApplicationState.Starting, ApplicationState.Ready, ApplicationState.Stopping];

    private bool CanQueryMetrics => ValidStates.Contains(State) && ApplicationProcess != null;

    public int GetCPUUsage() => CanQueryMetrics ? ApplicationProcess.CPUUsage : 0;

    public int GetRAMUsage() => CanQueryMetrics ? ApplicationProcess.MemoryUsageMB : 0;

    public int GetPhysicalRAMUsage() => CanQueryMetrics ? ApplicationProcess.PhysicalRAMUsageMB : 0;

    public int GetSwapUsage() => CanQueryMetrics ? ApplicationProcess.SwapUsageMB : 0;

    /// <summary>
    /// Measured from StartTime, which is set at construction and can be reset by subclasses through
    /// its protected setter.
    /// </summary>
    public TimeSpan Uptime => CanQueryMetrics ? DateTime.UtcNow.Subtract(StartTime) : new TimeSpan();

    /// <summary>
    /// Guarded by locking on the list itself. Capacity is one above the limit because
    /// AddConsoleEntry adds before it trims.
    /// </summary>
    readonly List<ConsoleEntry> consoleLines = new(consoleBackscrollLength + 1);

    /// <summary>
    /// Returns entries stamped strictly later than the given time, or every entry when it is null.
    /// ToList runs inside the lock so the caller gets a snapshot; a lazy query would be enumerated
    /// after the lock is released, while AddConsoleEntry may be changing the list.
    /// </summary>
    public IEnumerable<ConsoleEntry> GetEntriesSince(DateTime? Timestamp = null) {
        lock(consoleLines) {
            DateTime Since = Timestamp ?? DateTime.MinValue;
            return consoleLines.Where(cl => cl.Timestamp > Since).ToList();
        }
    }

    /// <summary>
    /// Raised by AddConsoleEntry while the buffer lock is held; a handler that sets Cancel keeps
    /// the entry out of the buffer.
    /// </summary>
    public event EventHandler<CancelableEventArgs<ConsoleEntry>> ConsoleOutputReceived;

    /// <summary>
    /// Completes immediately if State is already one of the wanted states; otherwise completes on
    /// the first change into one of them. With no states passed, the task never completes.
    /// </summary>
    public Task<ApplicationState> WaitForStateAsync(params ApplicationState[] waitForState) {
        if(waitForState.Contains(State)) {
            return Task.FromResult(State);
        }

        var tcs = new TaskCompletionSource<ApplicationState>();

        StateChanged += FnStateChange;

        // Checks again after subscribing, because a change made between the first check and the
        // subscription would otherwise be missed. TrySetResult tolerates the handler and this
        // check both trying to complete the task.
        if(waitForState.Contains(State)) {
            StateChanged -= FnStateChange;
            tcs.TrySetResult(State);
        }

        return tcs.Task;
        
        // Unsubscribes itself on the first matching state, so later changes are ignored.
        void FnStateChange(object sender, ApplicationStateChangeEventArgs e) {
            if(waitForState.Contains(e.NextState)) {
                StateChanged -= FnStateChange;
                tcs.TrySetResult(e.NextState);
            }
        }
    }

    /// <summary>
    /// The null check avoids allocating event args when nobody listens. Handlers run inside the
    /// lock, so readers on other threads wait until they return.
    /// </summary>
    public void AddConsoleEntry(ConsoleEntry newEntry) {
        lock(consoleLines) {
            if(ConsoleOutputReceived != null) {
                CancelableEventArgs<ConsoleEntry> e = new(newEntry);

                ConsoleOutputReceived?.Invoke(this, e);

                if(e.Cancel) {
                    return;
                }
            }
            
            // Add then trim: with 40 entries held, the next add makes Count 41 and index 0 is
            // removed, leaving 40.
            consoleLines.Add(newEntry);
            if(consoleLines.Count > consoleBackscrollLength) {
                consoleLines.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Stores Data as a Console-type entry stamped with the current UTC time, then logs it. The log
    /// write happens even when a ConsoleOutputReceived handler cancels the entry.
    /// </summary>
    public void InjectOutput(string Source, string Data) {
        ConsoleEntry newEntry = new() {
            Contents = Data,
            Source = Source,
            Type = "Console",
            Timestamp = DateTime.UtcNow
        };

        AddConsoleEntry(newEntry);

        log.ConsoleOutput(Data);
    }

    /// <summary>
    /// Null, empty or whitespace lines return true without trying any handler. The first matching
    /// handler whose attribute does not set AllowOtherHandlers decides the result. A handler that
    /// allows others still runs, but its result is discarded. Example: A (AllowOtherHandlers,
    /// returns true) and B (returns false) both match, so A runs, then B, and the call returns
    /// false. The result is false when nothing ends the search.
    /// </summary>
    protected virtual bool ProcessOutput(string data) {
        if(string.IsNullOrWhiteSpace(data)) {
            return true;
        }        

        foreach(KeyValuePair<Regex, MessageHandlingDelegateAsync> kvp in AsyncMessageHandlers) {
            Match match;
            try {
                // Exceptions from matching, such as a regex match timeout, are logged, and only
                // that handler is skipped.
                match = kvp.Key.Match(data);
            } catch(Exception ex) {
                Utilities.DefaultLogger.Error($"Error processing async message handler: {kvp.Key}, {ex.Message}");
                Utilities.DefaultLogger.WriteException(ex);
                continue; //Handle as much as we can, don't allow exceptions to stop processing
            }

            if(match.Success) {
                try {
                    // Reads only the method's first attribute, so its AllowOtherHandlers applies
                    // to every regex the method registered, including those from later attributes.
                    MessageHandlerAttribute attribute = kvp.Value.Method.GetCustomAttributes<MessageHandlerAttribute>().FirstOrDefault();

                    // The handler's Task<bool> is turned into its bool by UnwrapTask before the
                    // AllowOtherHandlers check.
                    bool handled = kvp.Value.Invoke(match).UnwrapTask();
                    if(attribute?.AllowOtherHandlers == true) {
                        continue;
                    }
                    return handled;
                } catch(Exception ex) {
                    Utilities.DefaultLogger.Error($"Error processing async message handler: {kvp.Value.Method.Name}, {ex.Message}");
                    Utilities.DefaultLogger.WriteException(ex);

                    return false; //Don't try to process any more or it could make things worse
                }
            }
        }

        // Sync handlers are reached only when no async handler ended the search, and they follow
        // the same rules.
        foreach(KeyValuePair<Regex, MessageHandlingDelegate> kvp in MessageHandlers) {
            Match match;
            try {
                match = kvp.Key.Match(data);
            } catch(Exception ex) {
                Utilities.DefaultLogger.Error($"Error processing message handler: {kvp.Key}, {ex.Message}");
                Utilities.DefaultLogger.WriteException(ex);

                continue; //Handle as much as we can, don't allow exceptions to stop processing
            }

            if(match.Success) {
                try {
                    MessageHandlerAttribute attribute = kvp.Value.Method.GetCustomAttributes<MessageHandlerAttribute>().FirstOrDefault();

                    bool handled = kvp.Value.Invoke(match);
                    if(attribute?.AllowOtherHandlers == true) {
                        continue;
                    }
                    return handled;
                } catch(Exception ex) {
                    Utilities.DefaultLogger.Error($"Error processing message handler: {kvp.Value.Method.Name}, {ex.Message}");
                    Utilities.DefaultLogger.WriteException(ex);

                    return false; //Don't try to process any more or it could make things worse
                }
            }
        }

        return false;
    }
}
