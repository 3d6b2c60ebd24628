namespace ModuleShared;

/// <summary>
/// Tracks ports claimed per protocol.
/// </summary>
public sealed class PortReservationSet
{
    private readonly HashSet<int> tcp = new();
    private readonly HashSet<int> udp = new();

    public void Reserve(int port, PortProtocol protocol)
    {
        if (protocol == PortProtocol.TCP || protocol == PortProtocol.Both)
        {
            tcp.Add(port);
        }

        // Both adds the port to both sets, so a later TCP-only or UDP-only check also sees it.
        if (protocol is PortProtocol.UDP or PortProtocol.Both)
        {
            udp.Add(port);
        }
    }

    /// <summary>
    /// A Both query counts as occupied when either set holds the port. For example, 8080 reserved
    /// as UDP blocks a Both request at 8080.
    /// </summary>
    public bool IsOccupied(int port, PortProtocol protocol) => protocol switch
    {
        PortProtocol.TCP => tcp.Contains(port),
        PortProtocol.UDP => udp.Contains(port),
        _ => tcp.Contains(port) || udp.Contains(port),
    };
}

/// <summary>
/// One port placed by an allocation pass.
/// </summary>
/// <param name="Ref">Reference of the requirement.</param>
/// <param name="Node">Human-readable name for messages, e.g. "http".</param>
/// <param name="Port">Assigned port.</param>
/// <param name="Range">Number of consecutive ports.</param>
/// <param name="Kept">Whether the current port was kept.</param>
public readonly record struct PortAssignment(
    string Ref, string Node, int Port, int Range, bool Kept);

/// <summary>
/// Input for one allocation pass.
/// </summary>
public sealed class PortAllocationRequest
{
    /// <summary>The admin-configured range the ports must live in. Null makes allocation fail.</summary>
    public SparseRange Allocatable { get; init; }

    /// <summary>Ports already occupied.</summary>
    public PortReservationSet Occupied { get; init; } = new();

    /// <summary>Ports held by other OS listeners. Null when not applicable.</summary>
    public PortReservationSet OsListeners { get; init; }

    /// <summary>
    /// Inclusive bounds. Search, keep checks and block ends must all fall between MinPort and
    /// MaxPort.
    /// </summary>
    public int MinPort { get; init; } = 1024;
    public int MaxPort { get; init; } = 65535;

    public IReadOnlyList<PortRequirement> Requirements { get; init; } = Array.Empty<PortRequirement>();

    /// <summary>
    /// True when the module is being reconfigured. Current ports are then kept
    /// if they are still free.
    /// </summary>
    public bool Reconfiguring { get; init; }

    /// <summary>
    /// When false, every port is treated as both TCP and UDP.
    /// </summary>
    public bool ProtocolAware { get; init; } = true;
}

/// <summary>
/// The ports a module's own ports-of-interest have been moved to, with the reason if
/// none could be found.
/// </summary>
public sealed class PortAllocationResult
{
    public bool Success { get; init; }

    /// <summary>Every requirement, its Port set to the new value. Empty on failure.</summary>
    public IReadOnlyList<PortRequirement> Requirements { get; init; } = Array.Empty<PortRequirement>();

    /// <summary>One entry per placed port.</summary>
    public IReadOnlyList<PortAssignment> Assignments { get; init; } = Array.Empty<PortAssignment>();

    public string FailureReason { get; init; }

    public static PortAllocationResult Failure(string reason) =>
        new() { Success = false, FailureReason = reason };

    public static PortAllocationResult Ok(
        IReadOnlyList<PortRequirement> requirements, IReadOnlyList<PortAssignment> assignments) =>
        new() { Success = true, Requirements = requirements, Assignments = assignments };
}

/// <summary>
/// Assigns a module's ports from one admin-configured allocatable set.
///
/// <b>Grouped parents</b> — <see cref="PortRequirement.ChildPorts"/> with entries —
/// are placed together: a child port is always <c>parent.Port + child.Offset</c>,
/// so the only free choice is the parent.
///
/// <b>Starting point</b>: when reconfiguring, a unit keeps its current port if it is
/// still free. Otherwise the search starts at the current port (or MinPort when it is
/// out of range), upward first, then downward.
/// </summary>
public static class PortAllocator
{
    private sealed class Unit
    {
        /// <summary>null for an ungrouped requirement.</summary>
        public PortRequirement Parent;

        public PortRequirement Standalone;
        public int OriginalPort;

        /// <summary>Total consecutive span, parent included.</summary>
        public int Span;

        public bool IsGroup => Parent != null;
    }

    /// <summary>Result of one placement pass, with which assignment could not be placed when it failed.</summary>
    private sealed class PassResult
    {
        public bool Success;
        public string FailureReason;
        public IReadOnlyList<PortAssignment> Assignments;

        /// <summary>Index into the unit list of the assignment that could not be placed, or -1.</summary>
        public int FailedIndex = -1;
    }

    public static PortAllocationResult Allocate(PortAllocationRequest request)
    {
        if (request?.Allocatable == null)
        {
            return PortAllocationResult.Failure("No allocatable port range was supplied.");
        }

        // Runs before units are built; ChildPorts and Offset are read right after this.
        PortRequirement.LinkAll(request.Requirements);

        // Widest units first; on equal span, groups before standalones.
        var units = BuildOrderedUnits(request);

        // Only one retry is made. If the second pass fails as well, its reason is the one
        // reported.
        var first = RunPass(units, request);
        // Moves the nearest earlier standalone unit to the end of the list, so it is placed after
        // the unit that failed. Groups are never moved.
        if (!first.Success && TryBacktrack(units, first.FailedIndex))
        {
            // An earlier standalone unit was moved to the end; try once more.
            first = RunPass(units, request);
        }

        if (!first.Success)
        {
            return PortAllocationResult.Failure(first.FailureReason);
        }

        // Requirements are updated in place with their new ports.
        return PortAllocationResult.Ok(request.Requirements, first.Assignments);
    }

    private static List<Unit> BuildOrderedUnits(PortAllocationRequest request)
    {
        // Any requirement with at least one child counts as a group parent; a null ChildPorts
        // counts as no children.
        var grouped = request.Requirements.Where(p => p.ChildPorts?.Count > 0).ToList();
        // Ref comparison ignores case. Empty or null refs are left out, so such a child also stays
        // in the list as its own standalone unit.
        var childRefs = grouped.SelectMany(p => p.ChildPorts).Select(c => c.Ref)
            .Where(r => !string.IsNullOrEmpty(r)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A group's span covers the parent and every child offset.
        var units = new List<Unit>();
        foreach (var parent in grouped)
        {
            var span = Math.Max(1, parent.Range);
            foreach (var child in parent.ChildPorts)
            {
                // Example: parent range 1 with a child at offset 5, range 2, gives span 7,
                // covering base to base+6. Gaps between children are included in the span but are
                // not checked or reserved.
                span = Math.Max(span, child.Offset + Math.Max(1, child.Range));
            }

            units.Add(new Unit { Parent = parent, OriginalPort = parent.Port, Span = span });
        }

        foreach (var standalone in request.Requirements)
        {
            if (grouped.Contains(standalone))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(standalone.Ref) && childRefs.Contains(standalone.Ref))
            {
                continue; // swept up within its parent
            }

            units.Add(new Unit { Standalone = standalone, OriginalPort = standalone.Port, Span = Math.Max(1, standalone.Range) });
        }

        // Placing wide spans first keeps them from being blocked by small ports scattered through
        // the range.
        return units.OrderByDescending(u => u.Span).ThenBy(u => u.IsGroup ? 0 : 1).ToList();
    }

    private static PassResult RunPass(List<Unit> units, PortAllocationRequest request)
    {
        // Reserved ports from previous units so a free one can never be handed to two units.
        var reserved = new PortReservationSet();
        var assignments = new List<PortAssignment>();

        for (var i = 0; i < units.Count; i++)
        {
            if (!TryPlace(units[i], request, reserved, assignments, out var failure))
            {
                return new PassResult { Success = false, FailureReason = failure, FailedIndex = i };
            }
        }

        return new PassResult { Success = true, Assignments = assignments };
    }

    private static bool TryPlace(
        Unit unit,
        PortAllocationRequest request,
        PortReservationSet reserved,
        List<PortAssignment> assignments,
        out string failureReason)
    {
        failureReason = null;

        // A current port outside Min/Max is not used as a search start; the search then begins at
        // MinPort.
        var anchor = InRange(unit.OriginalPort, request) ? unit.OriginalPort : request.MinPort;

        if (unit.IsGroup)
        {
            var parent = unit.Parent;

            // When reconfiguring, the current base is kept if the parent and every child are still free.
            var keep = request.Reconfiguring
                       && InRange(unit.OriginalPort, request)
                       && IsGroupFree(unit.OriginalPort, parent, request, reserved, requireAllocatable: false);

            var baseAddress = keep ? unit.OriginalPort : FindGroupBase(anchor, parent, request, reserved);
            if (baseAddress == null)
            {
                failureReason = $"No available ports for parent {parent.Ref} starting from {anchor}.";
                return false;
            }

            PlaceGroup(baseAddress.Value, parent, request, reserved, assignments, keep);
            return true;
        }
        else
        {
            var r = unit.Standalone;
            var range = Math.Max(1, r.Range);
            var eff = EffectiveProtocol(request, r.Protocol);

            // Unlike the group check, this only runs while reconfiguring. Outside reconfiguration
            // the current port is used only as the search anchor.
            var okBlock = request.Reconfiguring
                          && InRange(unit.OriginalPort, request)
                          && IsBlockFree(unit.OriginalPort, range, eff, request, reserved, requireAllocatable: false);

            var found = okBlock ? unit.OriginalPort : FindBlock(anchor, range, eff, request, reserved);
            if (found == null)
            {
                failureReason = $"No available ports for {r.Ref} starting from {anchor} (range {range}).";
                return false;
            }

            // The requirement is changed in place. The new port is reserved straight away so later
            // units in the same pass skip it.
            r.Port = found.Value;
            ReserveBlock(reserved, found.Value, range, eff);
            // The last field records whether the current port was kept rather than found by
            // search.
            assignments.Add(new PortAssignment(r.Ref, r.Node, found.Value, range, okBlock));
            return true;
        }
    }

    private static bool TryBacktrack(List<Unit> units, int failedIndex)
    {
        if (failedIndex < 0)
        {
            return false;
        }

        // Walks backward from the failed unit and moves the nearest standalone to the end. Because
        // the list is sorted widest-first, this is the smallest-span standalone placed before it.
        for (var backIndex = failedIndex - 1; backIndex >= 0; backIndex--)
        {
            if (units[backIndex].IsGroup)
            {
                continue;
            }

            var blocking = units[backIndex];
            units.RemoveAt(backIndex);
            units.Add(blocking);
            return true;
        }

        return false;
    }

    private static bool IsPortFree(int port, PortProtocol protocol, PortAllocationRequest request, PortReservationSet reserved, bool requireAllocatable)
    {
        // A search only accepts ports in the allocatable set. The keep path turns this test off.
        if (requireAllocatable && !request.Allocatable.Contains(port))
        {
            return false;
        }

        if (request.Occupied.IsOccupied(port, protocol))
        {
            return false;
        }

        if (request.OsListeners?.IsOccupied(port, protocol) == true)
        {
            return false;
        }

        return !reserved.IsOccupied(port, protocol);
    }

    private static bool IsBlockFree(int basePort, int range, PortProtocol protocol, PortAllocationRequest request, PortReservationSet reserved, bool requireAllocatable)
    {
        range = Math.Max(1, range);

        // Checks the whole block fits. Example: base 65534 with range 3 ends at 65536, which is
        // above 65535, so it is rejected.
        if (basePort < request.MinPort || basePort + range - 1 > request.MaxPort)
        {
            return false;
        }

        for (var offset = 0; offset < range; offset++)
        {
            if (!IsPortFree(basePort + offset, protocol, request, reserved, requireAllocatable))
            {
                return false;
            }
        }

        return true;
    }

    private static int? FindBlock(int anchor, int range, PortProtocol protocol, PortAllocationRequest request, PortReservationSet reserved)
    {
        // Scan upward from the anchor first, then downward.
        range = Math.Max(1, range);

        // The loop bound stops at the last base whose block still ends at MaxPort or below.
        for (var port = anchor; port + range - 1 <= request.MaxPort; port++)
        {
            if (IsBlockFree(port, range, protocol, request, reserved, requireAllocatable: true))
            {
                return port;
            }
        }

        // The downward pass starts below the anchor so the anchor is not checked twice.
        for (var port = anchor - 1; port >= request.MinPort; port--)
        {
            if (IsBlockFree(port, range, protocol, request, reserved, requireAllocatable: true))
            {
                return port;
            }
        }

        return null;
    }

    private static void ReserveBlock(PortReservationSet reserved, int basePort, int range, PortProtocol protocol)
    {
        for (var offset = 0; offset < Math.Max(1, range); offset++)
        {
            reserved.Reserve(basePort + offset, protocol);
        }
    }

    private static bool IsGroupFree(int basePort, PortRequirement parent, PortAllocationRequest request, PortReservationSet reserved, bool requireAllocatable)
    {
        if (!IsBlockFree(basePort, parent.Range, EffectiveProtocol(request, parent.Protocol), request, reserved, requireAllocatable))
        {
            return false;
        }

        foreach (var child in parent.ChildPorts)
        {
            // Child blocks are checked at base plus offset with their own protocol and range. A
            // child that would pass MaxPort makes the base unusable.
            if (!IsBlockFree(basePort + child.Offset, child.Range, EffectiveProtocol(request, child.Protocol), request, reserved, requireAllocatable))
            {
                return false;
            }
        }

        return true;
    }

    private static int? FindGroupBase(int anchor, PortRequirement parent, PortAllocationRequest request, PortReservationSet reserved)
    {
        // The loop allows any base up to MaxPort; IsBlockFree rejects bases whose parent or
        // children would go past it.
        for (var port = anchor; port <= request.MaxPort; port++)
        {
            if (IsGroupFree(port, parent, request, reserved, requireAllocatable: true))
            {
                return port;
            }
        }

        for (var port = anchor - 1; port >= request.MinPort; port--)
        {
            if (IsGroupFree(port, parent, request, reserved, requireAllocatable: true))
            {
                return port;
            }
        }

        return null;
    }

    private static void PlaceGroup(
        int basePort,
        PortRequirement parent,
        PortAllocationRequest request,
        PortReservationSet reserved,
        List<PortAssignment> assignments,
        bool kept)
    {
        parent.Port = basePort;
        // Parent and child blocks are reserved one after another under the same rules IsGroupFree
        // already passed, so none of them overlap earlier units.
        ReserveBlock(reserved, basePort, parent.Range, EffectiveProtocol(request, parent.Protocol));
        assignments.Add(new PortAssignment(parent.Ref, parent.Node, basePort, Math.Max(1, parent.Range), kept));

        foreach (var child in parent.ChildPorts)
        {
            var childPort = basePort + child.Offset;
            ReserveBlock(reserved, childPort, child.Range, EffectiveProtocol(request, child.Protocol));
            assignments.Add(new PortAssignment(child.Ref, child.Node, childPort, Math.Max(1, child.Range), kept));
        }
    }

    private static bool InRange(int port, PortAllocationRequest request) =>
        port >= request.MinPort && port <= request.MaxPort;

    /// <summary>
    /// When ProtocolAware is false every check and reservation uses Both, so TCP and UDP on the
    /// same number always conflict.
    /// </summary>
    private static PortProtocol EffectiveProtocol(PortAllocationRequest request, PortProtocol protocol) =>
        request.ProtocolAware ? protocol : PortProtocol.Both;
}
