using ModuleShared;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;
using System;
using System.Collections.Generic;

namespace AnalyticsPlugin;

/// <summary>
/// Record of a user's session on the server.
/// </summary>
public class UserSession
{
    /// <summary>
    /// A new Guid is assigned when the object is created, so inserted rows never need a key set by
    /// hand.
    /// </summary>
    [PrimaryKey]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Time at which session started.
    /// </summary>
    public DateTime Started { get; set; }

    /// <summary>
    /// Time at which session last left or ended, in UTC.
    /// </summary>
    public DateTime Ended { get; set; }

    /// <summary>
    /// Length of the session.
    /// </summary>
    public TimeSpan Length { get; set; }

    /// <summary>
    /// Username of the user - null can be returned by certain requests
    /// if server is not storing username data.
    /// </summary>
    public string Username { get; set; }

    /// <summary>
    /// User ID of the user - null can be returned by certain requests
    /// if server is not storing user-specific data.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Whether this was their first time joining the server.
    /// </summary>
    public bool FirstSession { get; set; }

    /// <summary>
    /// Two-letter ISO3166 Alpha2 country code.
    /// </summary>
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// Metadata associated with this record.
    /// </summary>
    public string META { get; set; } = string.Empty;
}

/// <summary>
/// Record of a user's specific in-game action, intended to be game-specific.
/// </summary>
public class UserAction
{
    [PrimaryKey]
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime Timestamp { get; set; }

    public string Username { get; set; }

    public string UserId { get; set; }

    /// <summary>
    /// Intended to be game-specific information or further data for a custom action.
    /// </summary>
    /// <example>swapped weapons</example>
    public string Data { get; set; } = string.Empty;

    /// <summary>
    /// Two-letter ISO3166 Alpha2 country code.
    /// </summary>
    public string Country { get; set; } = string.Empty;

    /// <summary>
    /// Action identifier.
    /// </summary>
    /// <example>connected_to_ip</example>
    public string Action { get; set; } = string.Empty;

    /// <summary>
    /// Stored in the database as text in ActionParamsBlob, which is why that column is left out of
    /// JSON.
    /// </summary>
    [TextBlob(nameof(ActionParamsBlob))]
    public Dictionary<string, string> ActionParams { get; set; }

    [JsonIgnore]
    public string ActionParamsBlob { get; set; }
}

/// <summary>
/// Snapshot of the application's resource usage and state.
/// </summary>
public class MetricsHistory
{
    [PrimaryKey]
    public Guid Id { get; set; } = Guid.NewGuid();

    public DateTime Timestamp { get; set; }

    public int CPUUsagePercent { get; set; }

    public int MemoryUsageMB { get; set; }

    public ApplicationState State { get; set; }

    /// <summary>
    /// A null other counts as different, so the first snapshot is always stored.
    /// </summary>
    internal bool IsDifferentFrom(MetricsHistory other)
    {
        return other == null ||
               CPUUsagePercent != other.CPUUsagePercent ||
               MemoryUsageMB != other.MemoryUsageMB ||
               !(State == other.State);
    }
}
