/*
 * Declares kernel32 P/Invoke signatures for console control events and handlers, attaching to and
 * freeing consoles, the WOW64 check and per-handle file information, along with a small job object
 * wrapper. SetLastError lets callers read the Windows error code after a false return.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ModuleShared
{
	/// <summary>
	/// kernel32 calls. Windows only: every caller checks the OS first.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// The values are the Windows console control event codes.
		/// </summary>
		public enum CtrlEvents : uint
		{
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
		}

		public delegate bool ConsoleCtrlDelegate(uint CtrlType);

		/// <summary>
		/// Sequential layout keeps the native field order. The size is split across FileSizeHigh
		/// and FileSizeLow, and the file index across FileIndexHigh and FileIndexLow.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BY_HANDLE_FILE_INFORMATION
		{
			public uint FileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
			public uint VolumeSerialNumber;
			public uint FileSizeHigh;
			public uint FileSizeLow;
			public uint NumberOfLinks;
			public uint FileIndexHigh;
			public uint FileIndexLow;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool IsWow64Process(IntPtr hProcess, out bool Wow64Process);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GenerateConsoleCtrlEvent(CtrlEvents dwCtrlEvent, uint dwProcessGroupId);

		/// <summary>
		/// Takes a raw event code for values outside CtrlEvents.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool AttachConsole(uint dwProcessId);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool FreeConsole();

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);
	}

	internal struct LUID_AND_ATTRIBUTES
	{
		public long Luid;
		public uint Attributes;
	}
}

namespace ModuleShared.Native
{
	/// <summary>
	/// A Windows job object, so that child processes end with the host.
	/// </summary>
	public class Win32JobHandler
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr CreateJobObject(IntPtr lpJobAttributes, string lpName);

		[DllImport("kernel32.dll")]
		private static extern bool AssignProcessToJobObject(IntPtr hJob, IntPtr hProcess);

		/// <summary>
		/// Created unnamed, with default attributes, when the object is constructed, and held for
		/// its lifetime.
		/// </summary>
		private readonly IntPtr handle = CreateJobObject(IntPtr.Zero, null);

		/// <summary>
		/// Returns the Win32 result, which is false when the process could not be assigned.
		/// </summary>
		public bool AddProcess(IntPtr processHandle) => AssignProcessToJobObject(handle, processHandle);
	}
}
