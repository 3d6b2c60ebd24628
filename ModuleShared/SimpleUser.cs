/*
 * A user with name, id, session id, tags, join time and optional network endpoint, with identity
 * and display text derived from whichever of these are set. Equality and hashing use Id alone. The
 * endpoint is kept out of JSON, but its address and port are exposed as the IPAddress and Port
 * strings and numbers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace ModuleShared;

public class SimpleUser {
    public SimpleUser() { }

    /// <summary>
    /// Rejects a null or empty name. Without an Id the name doubles as the Id, so new
    /// SimpleUser("player1") has Id "player1".
    /// </summary>
    public SimpleUser(string Name, string Id = null, string SessionID = null, IPEndPoint RemoteEndpoint = null) {
        if(string.IsNullOrEmpty(Name)) {
            throw new ArgumentException("Name must be a non-empty string.");
        }

        this.Name = Name;
        this.Id = Id ?? Name;
        this.SessionID = SessionID;
        this.RemoteEndpoint = RemoteEndpoint;
    }

    public string Id { get; set; }
    public string SessionID { get; set; }
    public string Name { get; set; }

    public List<string> Tags { get; set; }

    /// <summary>
    /// A fresh GUID for each instance, so it differs even between users that compare equal.
    /// </summary>
    public Guid UserSessionId { get; } = Guid.NewGuid();

    /// <summary>
    /// Falls back in this order: Id if set, then the absolute hash code of Name, then SessionID,
    /// then the absolute hash code of the empty string.
    /// </summary>
    public string UID => string.IsNullOrEmpty(Id) ? (string.IsNullOrEmpty(Name) ? (string.IsNullOrEmpty(SessionID) ? Math.Abs(string.Empty.GetHashCode()).ToString() : SessionID) : Math.Abs(Name.GetHashCode()).ToString()) : Id;

    /// <summary>
    /// Prefers Name, then Id, then SessionID, and only when all three are empty falls back to UID.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(Name) ? (string.IsNullOrEmpty(Id) ? (string.IsNullOrEmpty(SessionID) ? UID : SessionID) : Id) : Name;

    public DateTime JoinTime { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public IPEndPoint RemoteEndpoint { get; set; }

    public string IPAddress => RemoteEndpoint?.Address.ToString() ?? string.Empty;

    public int Port => RemoteEndpoint?.Port ?? 0;

    public TimeSpan TimeLoggedIn => DateTime.UtcNow.Subtract(JoinTime);

    public override string ToString() {
        return DisplayName;
    }

    /// <summary>
    /// Equal only to a SimpleUser whose Id is non-null and ordinally equal to this Id; two users
    /// both lacking an Id never compare equal.
    /// </summary>
    public override bool Equals(object obj) {
        if (obj is not SimpleUser objAsPart) {
            return false;
        }
        if(objAsPart.Id == null) {
            return false;
        }
        return objAsPart.Id.Equals(Id);
    }

    /// <summary>
    /// Hashes Id, or returns 0 without one, matching Equals so that users with the same Id hash
    /// alike.
    /// </summary>
    public override int GetHashCode() {
        return Id?.GetHashCode() ?? 0;
    }
}
