namespace ModuleShared;

/// <summary>
/// Stopped is zero, so an application that never sets its state counts as stopped.
/// </summary>
public enum ApplicationState
{
    Stopped = 0,
    Indeterminate,
    PreStart,
    Starting,
    Started,
    Ready,
    Restarting,
    RestartPending,
    Stopping,
    PreparingToSleep,
    Sleeping,
    Installing,
    Updating,
    Killing,
    Failed,
}

public enum Architecture
{
    Unknown,
    x86_64,
    aarch64,
}

/// <summary>
/// Messages below the logger's minimum level are dropped, so the order is from the most verbose up.
/// Each value is distinct because the level is printed by name.
/// </summary>
public enum LogLevels
{
    LogDevelopment = 0,
    Dev = 1,
    LogDebug = 2,
    Debug = 3,
    Activity = 4,
    Info = 5,
    Notice = 6,
    Warning = 7,
    Error = 8,
    Fatal = 9,
    Chat = 10,
    Console = 11,
    LogAlways = 100,
}

public enum LicenceFeatures
{
    AMPStandard,
    All_Pro,
    Analytics,
    CommercialUsage,
    CommercialBypass,
    SteamGameManagement,
}

/// <summary>
/// In order from the slowest, most settled tier to the fastest; ampinstmgr refuses a switch to a
/// lower value unless forced.
/// </summary>
public enum AMPReleaseStreams
{
    LTS,
    Mainline,
    Continuous,
    Preview,
    Development,
    ALPHA,
}

public enum PortProtocol
{
    TCP,
    UDP,
    Both,
}

public enum MonitorMethod
{
    Polling,
    FileSystemWatcher,
}

public enum ScheduleEnabledState
{
    Enabled,
    Disabled,
}

public enum ScheduleErrorBehaviour
{
    Continue,
    Stop,
}

public enum MessageIntent
{
    Normal,
    Primary,
}

public enum ReservationMode
{
    ReserveRange,
    ReserveRelativeRange,
}
