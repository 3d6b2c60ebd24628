/*
 * Contract exposing a list of current users, a user limit, and join and leave events;
 * HasJoinTracking defaults to true unless an implementer overrides it.
 */
using System;
using System.Collections.Generic;
namespace ModuleShared;

public interface IHasSimpleUserList {
    bool HasJoinTracking => true;

    List<SimpleUser> Users { get; }

    int MaxUsers { get; }

    [ScheduleableEvent("")]
    event EventHandler<UserEventArgs> UserJoins;

    [ScheduleableEvent("")]
    event EventHandler<UserEventArgs> UserLeaves;
}
