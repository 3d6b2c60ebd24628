using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ModuleShared;

/// <summary>
/// Provides a mechanism to throttle method calls.
/// </summary>
public static class ThrottledMethod
{
    /// <summary>
    /// State is keyed by delegate reference and dropped when the delegate is collected. Callers
    /// must reuse the same Action instance, because a new delegate on each call gets fresh state
    /// and always runs.
    /// </summary>
    private static readonly ConditionalWeakTable<Action, ThrottleState> _states = new();

    /// <summary>
    /// Execute the method if the minimum delay has elapsed since the last execution.
    /// </summary>
    public static void Run(Action method, int minimumDelay = 500)
    {
        ArgumentNullException.ThrowIfNull(method);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumDelay);

        var state = _states.GetValue(method, static _ => new ThrottleState());

        // Atomically check if we should run using Interlocked
        // Try to update LastRunTicks atomically - if successful, we won the race
        long currentTicks, lastTicks;
        // If another thread stores a timestamp between the read and the exchange, the loop rereads
        // it and checks the delay again, so one caller claims each slot. The slot is claimed
        // before method runs, so the delay is measured between starts, and a method that throws
        // still uses its slot.
        do
        {
            currentTicks = Stopwatch.GetTimestamp();
            // Zero means the method has never run, so the first call always passes.
            lastTicks = Volatile.Read(ref state.LastRunTicks);
            
            // Check if enough time has passed
            if (lastTicks != 0 && ElapsedMilliseconds(lastTicks, currentTicks) < minimumDelay)
            {
                return; // Too soon, throttled
            }
        }
        while (Interlocked.CompareExchange(ref state.LastRunTicks, currentTicks, lastTicks) != lastTicks);
        
        // We won the race to execute
        method();
    }

    /// <summary>
    /// Calculates elapsed milliseconds between two stopwatch timestamps.
    /// </summary>
    /// <param name="startTicks">The starting timestamp from Stopwatch.GetTimestamp()</param>
    /// <param name="endTicks">The ending timestamp from Stopwatch.GetTimestamp()</param>
    /// <returns>Elapsed time in milliseconds</returns>
    private static long ElapsedMilliseconds(long startTicks, long endTicks)
    {
        var elapsedTick = endTicks - startTicks;
        // Integer division truncates. With Frequency 1,000,000, 499,900 ticks give 499 ms, which
        // is still under a 500 ms delay.
        return elapsedTick * 1000 / Stopwatch.Frequency;
    }

    private sealed class ThrottleState
    {
        public long LastRunTicks;
    }
}
