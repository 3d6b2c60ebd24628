/*
 * Keeps a thread-safe count of Suppress calls minus Release calls; suppression is active while the
 * count is above zero.
 */
using System.Security.Cryptography;

namespace ModuleShared;

public static class CtrlCSuppress
{
    private static int SuppressCount;

    public static bool IsSuppressed => SuppressCount > 0;

    public static void Suppress() => Interlocked.Increment(ref SuppressCount);

    public static void Release() => Interlocked.Decrement(ref SuppressCount);

}
