/*
 * Collects extension helpers used across the module: blocking on tasks, reflection casts,
 * type-name formatting, placeholder templating, address and version checks, hex dumps, reading an
 * assembly's link time, and stopping an application wrapper. Most helpers stand alone;
 * GetFriendlyTypeName builds on IsComplexType, and the two templating methods each use their own
 * generated regex. Both stop methods follow the same order: subscribe to StateChanged, call Stop,
 * wait for a transition to Stopped, then call Kill if the application is still running after a
 * timed wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;
using Newtonsoft.Json.Linq;
using Unity;

namespace ModuleShared;

public static partial class Extensions
{
    /// <summary>
    /// Lets a task run on without being awaited; a fault is logged instead of going unseen.
    /// </summary>
    public static void FireAndForget(this Task task) =>
        task.ContinueWith(t => Utilities.DefaultLogger.WriteException(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// Blocks the calling thread until the task finishes; GetResult rethrows the task's own
    /// exception instead of wrapping it in AggregateException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T UnwrapTask<T>(this Task<T> task) =>
        task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void UnwrapTask(this Task task) =>
        task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter().GetResult();

    public static void AddEnvironmentVariable(this ProcessStartInfo info, string key, string value) =>
        info.EnvironmentVariables[key] = value;

    public static T? Invoke<T>(this MethodInfo method, object obj, params object[] parameters) =>
        (T)method?.Invoke(obj, parameters);

    public static T? GetValue<T>(this FieldInfo info, object obj) =>
        (T)info.GetValue(obj);

    /// <summary>
    /// Generic names are rebuilt recursively, so List&lt;string&gt; gives "List&lt;String&gt;",
    /// while Task&lt;int&gt; unwraps to "Int32".
    /// </summary>
    public static string GetFriendlyTypeName(this Type t, bool DynamicForComplex = false)
    {
        if (t.IsGenericType)
        {
            var genericTypeDefinition = t.GetGenericTypeDefinition();
            // A generic type deriving directly from Task is also unwrapped to its first type
            // argument, or to "void" when there is none.
            if (genericTypeDefinition == typeof(Task<>) || t.BaseType == typeof(Task))
                return t.GenericTypeArguments.FirstOrDefault()?.GetFriendlyTypeName(DynamicForComplex) ?? "void";
            var name = t.Name;
            // Cuts the two-character arity suffix, e.g. "Dictionary`2" becomes "Dictionary".
            var baseName = name.Substring(0, name.Length - 2);
            var typeArguments = string.Join(", ", t.GenericTypeArguments.Select(a => a.GetFriendlyTypeName(DynamicForComplex)).ToArray());
            return baseName + "<" + typeArguments + ">";
        }
        bool IsNewtonResult = t.Assembly == typeof(ActionResult).Assembly;
        // Only with DynamicForComplex set does a complex type from outside ActionResult's assembly
        // become "JObject"; a class Foo gives "JObject" with the flag and "Foo" without it.
        if ((IsNewtonResult || !t.IsComplexType()) || !DynamicForComplex)
            return t.Name;
        else
            return "JObject";
    }

    public static bool IsComplexType(this Type t)
    {
        // Any type outside the assembly that defines int counts as complex; a core generic counts
        // as complex when any type argument does, recursively, so List<int> is not complex but
        // List<Foo> is.
        if (t.Assembly != typeof(int).Assembly)
            return true;
        if (t.GetGenericArguments().Any(IsComplexType))
            return true;
        return false;
    }

    /// <summary>
    /// "ArgumentNullException" becomes "ArgumentNull" here before DeCamelCase splits it.
    /// </summary>
    public static string FriendlyName(this Exception ex) =>
        StringExtensions.DeCamelCase(StringExtensions.RegexReplace(ex.GetType().Name, "(.+?)Exception", "$1", RegexOptions.None));

    /// <summary>
    /// Placeholder names may contain word characters, dots and dollar signs, such as {a.b}.
    /// </summary>
    [GeneratedRegex(@"\{([\w\$\.]+)\}")]
    private static partial Regex FormatFromRegex();

    [GeneratedRegex(@"\{\{(\w+)\}\}")]
    private static partial Regex MergeMembersRegex();

    /// <summary>
    /// A key missing from data keeps its placeholder text, so "{x} {y}" with only x = 1 becomes "1
    /// {y}"; -1 and 0 mean unlimited replacements starting at the beginning.
    /// </summary>
    public static string FormatFrom(this string format, Dictionary<string, string> data) =>
        FormatFromRegex().Replace(format, match =>
        {
            string str;
            return !data.TryGetValue(match.Groups[1].Value, out str) ? match.Value : str;
        }, -1, 0);

    /// <summary>
    /// Each {{Name}} is looked up as a public field or property on source's runtime type. A field
    /// with a non-null value wins over the property, and an unknown name or a null value gives an
    /// empty string. With htmlEncode, each value is HTML-escaped before insertion.
    /// </summary>
    public static string MergeMembersIntoFormat(this object source, string format, bool htmlEncode = false)
    {
        return MergeMembersRegex().Replace(format, match =>
        {
            string name = match.Groups[1].Value;
            Type type = source.GetType();
            FieldInfo field = type.GetField(name);
            PropertyInfo property = type.GetProperty(name);
            string value = field?.GetValue(source)?.ToString() ?? property?.GetValue(source)?.ToString() ?? "";
            if (htmlEncode)
                value = WebUtility.HtmlEncode(value);
            return value;
        });
    }

    /// <summary>
    /// IPv4 private blocks are 10/8, 172.16/12 and 192.168/16; IPv6 counts only site-local and
    /// link-local addresses, and any other family gives false.
    /// </summary>
    public static bool IsPrivateNetwork(this IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6SiteLocal || address.IsIPv6LinkLocal;
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;
        byte[] addressBytes = address.GetAddressBytes();
        if (addressBytes[0] != 10)
        {
            if (addressBytes[0] != 172 || addressBytes[1] < 16 || addressBytes[1] > 31)
                return addressBytes[0] == 192 && addressBytes[1] == 168;
        }
        return true;
    }

    public static string ToDisplayString(this Version version)
    {
        if (version.Revision <= 0)
        {
            if (version.Build <= 0)
                return version.ToString(2);
            return version.ToString(3);
        }
        return version.ToString();
    }

    public static void ConDump(this byte[] toDump) =>
        Console.WriteLine(Dump(toDump));

    /// <summary>
    /// Produces one line per 16 bytes: a seven-digit hex offset, the bytes as hex in pairs, then
    /// the same bytes as printable ASCII.
    /// </summary>
    public static string Dump(this byte[] toDump)
    {
        if (toDump == null || toDump.Length == 0)
            return "";
        MemoryStream stream = new MemoryStream(toDump);
        StringBuilder output = new StringBuilder();
        byte[] buffer = new byte[16];
        int count;
        int offset = 0;
        do
        {
            count = stream.Read(buffer, 0, 16);
            StringBuilder hex = new StringBuilder();
            StringBuilder ascii = new StringBuilder();
            // Toggling this places a space after every second byte, giving groups such as "4865
            // 6c6c ".
            bool secondOfPair = false;
            for (int index = 0; index < count; ++index)
            {
                byte b = buffer[index];
                hex.Append(b.ToString("x2"));
                if (secondOfPair)
                    hex.Append(' ');
                char c = (char)b;
                // Only printable ASCII from space to tilde is shown as itself; every other byte
                // becomes '.'.
                if (c < ' ' || c > '~')
                    c = '.';
                ascii.Append(c);
                secondOfPair = !secondOfPair;
            }
            output.Append(offset.ToString("x7"));
            output.Append(": ");
            // A full row is 32 hex digits plus 8 spaces, or 40 characters, so padding a short
            // final row keeps its ASCII column aligned.
            if (hex.Length < 40)
                hex.Append(new string(' ', 40 - hex.Length));
            output.Append(hex);
            output.Append("  ");
            output.Append(ascii);
            output.AppendLine();
            offset += count;
        }
        while (count == 16);
        return output.ToString();
    }

    public static string AsFileTimestamp(this DateTime date) =>
        date.ToString("yyyyMMdd-HHmmss");

    public static DateTime RetrieveLinkerTimestamp(this Assembly asm)
    {
        string location = asm.Location;
        byte[] buffer = new byte[2048];
        FileStream fileStream = null;
        try
        {
            fileStream = new FileStream(location, FileMode.Open, FileAccess.Read);
            fileStream.Read(buffer, 0, 2048);
        }
        finally
        {
            if (fileStream != null)
                fileStream.Close();
        }
        // Offset 60 of a PE file holds the offset of the PE header. The link time sits 8 bytes
        // into that header, after the signature, machine and section-count fields, as seconds
        // since the Unix epoch.
        int peHeaderOffset = BitConverter.ToInt32(buffer, 60);
        DateTime dateTime = DateTime.UnixEpoch.AddSeconds(BitConverter.ToInt32(buffer, peHeaderOffset + 8));
        // The UTC stamp is shifted by the local zone's offset at that moment.
        return dateTime.AddHours(TimeZoneInfo.Local.GetUtcOffset(dateTime).TotalHours);
    }

    private const int KillConfirmTimeoutMs = 5000;

    public static void StopAndWait(this IApplicationWrapper app, int millisecondsTimeout = -1)
    {
        if (app.State == ApplicationState.Stopped)
            return;
        ManualResetEvent Wait = new ManualResetEvent(false);
        try
        {
            // Declared before it is assigned, so the delegate can unsubscribe itself once Stopped
            // arrives.
            EventHandler<ApplicationStateChangeEventArgs>? stoppedHandler = null;
            stoppedHandler = delegate(object s, ApplicationStateChangeEventArgs e)
            {
                if (e.NextState != ApplicationState.Stopped)
                    return;
                app.StateChanged -= stoppedHandler;
                Wait.Set();
            };
            // Subscribing before Stop ensures a transition raised during Stop itself is not
            // missed.
            app.StateChanged += stoppedHandler;
            try
            {
                app.Stop();
                // The default of -1 waits without limit.
                Wait.WaitOne(millisecondsTimeout);
            }
            catch (Exception ex)
            {
                // A Stop failure is only logged; the state check below still decides whether to
                // kill.
                Utilities.DefaultLogger.Warning("Failed to cleanly stop application.");
                Utilities.DefaultLogger.WriteException(ex);
            }
            // Reached after a timed-out wait or a failed Stop.
            if (app.State != ApplicationState.Stopped)
            {
                app.Kill();
                Wait.WaitOne(KillConfirmTimeoutMs);
            }
            // Covers the case where no Stopped transition arrived; removing a handler that already
            // removed itself has no effect.
            app.StateChanged -= stoppedHandler;
        }
        finally
        {
            Wait?.Dispose();
        }
    }

    public static async Task StopAndWaitAsync(this IApplicationWrapper app, int millsecondsTimeout = -1)
    {
        // Continuations run asynchronously, so code awaiting the stop does not run inline on the
        // thread that raises StateChanged.
        TaskCompletionSource<object> tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (app.State == ApplicationState.Stopped)
            return;
        EventHandler<ApplicationStateChangeEventArgs>? eventHandler = null;
        eventHandler = delegate(object s, ApplicationStateChangeEventArgs e)
        {
            if (e.NextState != ApplicationState.Stopped)
                return;
            tcs.TrySetResult(null);
            app.StateChanged -= eventHandler;
        };
        app.StateChanged += eventHandler;
        app.Stop();
        // With the default of -1 there is no timeout and no Kill; the wait for Stopped is
        // unbounded.
        if (millsecondsTimeout > -1)
        {
            // WhenAny yields the delay task when the timeout elapses first, which triggers Kill.
            if (await Task.WhenAny(tcs.Task, Task.Delay(millsecondsTimeout)) != tcs.Task)
            {
                app.Kill();
                // After Kill, this waits up to five seconds but returns without error if Stopped
                // never arrives.
                await Task.WhenAny(tcs.Task, Task.Delay(KillConfirmTimeoutMs));
            }
            app.StateChanged -= eventHandler;
        }
        else
            await tcs.Task;
    }
}
