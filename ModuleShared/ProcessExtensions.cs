/*
 * Extends Process with lookups of its parent and direct children, and with sending a console
 * control event on Windows. GetParent and GetChildren check the OS at run time and dispatch to a
 * Linux path that parses ps output or a Windows path that queries the WMI Win32_Process class; any
 * other OS logs a warning and yields null or an empty sequence. Processes that can't be opened
 * between listing and lookup are skipped rather than reported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;

namespace ModuleShared {
	public static partial class ProcessExtensions {
		#region Platform-specific
		[SupportedOSPlatform("linux")]
		static Process? GetParent_Linux(Process ForProc) {
			try {
				// The trailing "=" in the column spec makes ps print only the parent PID with no
				// header; int.TryParse accepts surrounding whitespace, and unparsable text or a
				// failed lookup returns null.
				var RawPPID = Utilities.GetUtilityOutput("ps", $"-o ppid= -p {ForProc.Id}", System.Environment.CurrentDirectory);
				if (string.IsNullOrWhiteSpace(RawPPID))
					return null;

				if (!int.TryParse(RawPPID, out var PPID))
					return null;

				return Process.GetProcessById(PPID);
			} catch {
				return null;
			}
		}

		[SupportedOSPlatform("windows")]
		static Process? GetParent_Windows(Process ForProc) {
			try {
				var query = $"SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {ForProc.Id}";

				using var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
				var result = searcher.Get().GetEnumerator();

				result.MoveNext();

				var queryObj = result.Current;

				// WMI reports ParentProcessId as an unsigned 32-bit value, so it is unboxed as
				// uint before narrowing to int; any failure along the way ends in the catch and
				// returns null.
				uint parentId = (uint)queryObj["ParentProcessId"];

				var parent = Process.GetProcessById((int)parentId);
				return parent;
			} catch {
				return null;
			}
		}

		[SupportedOSPlatform("linux")]
		static IEnumerable<Process> GetChildren_Linux(Process ForProc) {
			// This is a lazy iterator, so ps runs only when the caller enumerates, and again on
			// each enumeration.
			var output = Utilities.GetUtilityOutput("ps", $"--ppid {ForProc.Id} -o pid,command", System.Environment.CurrentDirectory);

			var lines = output.Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries);

			foreach (var line in lines) {
				// Group 1 is the leading PID digits; for example "  4321 /usr/bin/app --flag"
				// gives 4321, while the header line "  PID COMMAND" fails to match and is skipped,
				// as is PID 0.
				var m = parsePsOutput().Match(line);

				if (m.Success && int.TryParse(m.Groups[1].Value, out int pid) && pid != 0) {
					Process? found;
					try {
						found = Process.GetProcessById(pid);
					} catch {
						Utilities.DefaultLogger.Warning($"Tried to get information for PID {pid}, but failed.");
						continue;
					}

					if (found != null)
						yield return found;
				}
			}
		}

		[SupportedOSPlatform("windows")]
		static IEnumerable<Process> GetChildren_Win32(Process ForProc) {

			string query = $"Select * From Win32_Process Where ParentProcessID={ForProc.Id}";
			// Also a lazy iterator, so the searcher is disposed only when the enumerator is
			// disposed.
			using var searcher = new ManagementObjectSearcher(query);
			foreach (ManagementObject item in searcher.Get().OfType<ManagementObject>()) {

				if (!int.TryParse(item["ProcessID"].ToString(), out var pid))
					continue;

				Process? found;
				try {
					found = Process.GetProcessById(pid);
				} catch {
					continue;
				}

				if (found != null)
					yield return found;
			}
		}
		#endregion

		public static IEnumerable<Process> GetChildren(this Process ForProc) {
			if (OperatingSystem.IsLinux())
				return GetChildren_Linux(ForProc);

			if (OperatingSystem.IsWindows())
				return GetChildren_Win32(ForProc);

			Utilities.DefaultLogger.Warning("Unsupported OS for process enumeration.");
			return [];
		}

		public static Process? GetParent(this Process ForProc) {
			if (OperatingSystem.IsLinux())
				return GetParent_Linux(ForProc);

			if (OperatingSystem.IsWindows())
				return GetParent_Windows(ForProc);

			Utilities.DefaultLogger.Warning("Unsupported OS for process enumeration.");
			return null;
		}

		[GeneratedRegex(@"^\s*(\d+)\s+-?(.+?) ?(?:[: ]+(.+?))?$")]
		private static partial Regex parsePsOutput();

		public static bool SendWin32CTRL(this Process proc, uint ctrlEvent = 0) {
			try {
				// Attaching is needed because GenerateConsoleCtrlEvent only reaches processes
				// sharing the caller's console; Win32 refuses the attach while the caller already
				// has a console, and then false is returned.
				if (!NativeMethods.AttachConsole((uint)proc.Id))
					return false;

				// Don't trigger a shutdown for ourselves.
				NativeMethods.SetConsoleCtrlHandler(null, true);

				// Event 0 is CTRL_C_EVENT, and group 0 sends it to every process on the attached
				// console, which is why this process ignores Ctrl+C just before.
				bool r = NativeMethods.GenerateConsoleCtrlEvent(ctrlEvent, 0);

				// Give it some time to process the exit.
				Thread.Sleep(1000); // Wait for 1 second

				// Detach only after the pause, then restore normal Ctrl+C handling so this process
				// can again be stopped that way.
				NativeMethods.FreeConsole();

				// Re-enable CTRL+C handling
				NativeMethods.SetConsoleCtrlHandler(null, false);

				return r;
			} catch {
				return false;
			}
		}
	}
}
