/*
 * Extends Process to launch a program, optionally wrapped by a console assistant on Windows, by
 * socat on Linux, or by su for another Unix user, and then to track the process that does the real
 * work. Start rewrites StartInfo in a fixed order: wrapper first, then su, then hidden
 * substitutions. It records masked arguments in the static Last* properties, registers the process
 * with a shared job handler on non-Linux systems, and sets MonitorProc. A one-second timer then
 * samples CPU, memory and disk I/O of MonitorProc into public properties under _syncLock.
 * MonitorProc can later be replaced by the child search, by a CPID line from the assistant, or by
 * UpdateMonitorProc.
 */
using Microsoft.Win32.SafeHandles;
using ModuleShared.Native;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace ModuleShared;
#nullable enable
public partial class AMPProcess : Process
{
	/// <summary>
	/// On Linux this reports the current runtime's own bitness, not that of the monitored process;
	/// elsewhere it is true on a 64-bit system unless IsWow64Process reports the monitored process as a
	/// 32-bit one.
	/// </summary>
	public bool Is64BitProcess
	{
		get
		{
			if (OperatingSystem.IsLinux())
			{
				return Environment.Is64BitProcess;
			}
			NativeMethods.IsWow64Process(MonitorProc.Handle, out var isWow64);
			return Environment.Is64BitOperatingSystem && !isWow64;
		}
	}

	public bool SensitiveCommandLine { get; set; }

	public static bool LogSensitiveArgs { get; set; }

	/// <summary>
	/// Start applies each pair to the arguments just before launch, after LastArguments has been
	/// captured, so the logged arguments never show the substituted text; a null value removes the
	/// key text entirely.
	/// </summary>
	public static Dictionary<string, string?> HiddenSubs { get; set; } = new()
	{
		["-caldanix_amp_support"] = "-allow_no_lobby_connect"
	};

	public List<string> SensitiveArguments { get; set; } = [];

	/// <summary>
	/// When true, Start searches for the real child process and starts the sampling timer; the
	/// static Start factory turns this off.
	/// </summary>
	public bool MetricsMontioring { get; set; } = true;

	public static Win32JobHandler? JobHandler { get; internal set; }

	public bool Win32RequiresConsoleAssistant { get; set; }

	public bool Win32CALongOutputMode { get; set; }

	public bool Win32CAUnityCompatibility { get; set; }

	public bool Win32SkipJobRegistration { get; set; }

	public bool Win32UseConPTY { get; set; }

	/// <summary>
	/// Divisor for CPU usage, so a process busy on every core reads about 100; values below 1 are
	/// treated as 1.
	/// </summary>
	public static int NumberOfCPUCores { get; set; } = 1;

	public bool IsTrivialProcess { get; set; }

	public bool LinuxRequiresBufferFix { get; set; }

	public static bool LogProcessStarts { get; set; } = true;

	public static bool ProduceStartupScripts { get; set; } = false;

	public string? StartAsUnixUser { get; set; }

	public bool RunningAsAlternateUser => !string.IsNullOrWhiteSpace(StartAsUnixUser);

	/// <summary>
	/// Static and shared by every instance, these hold the most recent non-trivial start; LastPid
	/// is set by every start, trivial or not.
	/// </summary>
	public static string LastExecutable { get; private set; } = "";

	public static string LastArguments { get; private set; } = "";

	public static int LastPid { get; private set; } = -1;

	private Process? MonitorProc { get; set; }

	public Process MonitoredProcess => MonitorProc ?? this;

	/// <summary>
	/// With no argument, monitoring returns to this process; the timer is always recreated, so the
	/// new target's first CPU sample is measured against the old target's counters.
	/// </summary>
	public void UpdateMonitorProc(Process? proc = null)
	{
		MonitorProc = proc ?? this;
		StartMonitoring();
	}

	private readonly object _syncLock = new();

	/// <summary>
	/// A timeout of -1 makes the CancellationTokenSource never fire, so this waits until the
	/// process exits.
	/// </summary>
	public static Task WaitForExitAsync(Process? proc) => WaitForExitAsync(proc, -1);

	/// <summary>
	/// Returns normally both on exit and on timeout, so callers must check HasExited to tell them
	/// apart; a null process returns at once.
	/// </summary>
	public static async Task WaitForExitAsync(Process? proc, int timeoutMs)
	{
		if (proc is null)
			return;

		var tcs = new TaskCompletionSource<bool>();
		EventHandler handler = (_, _) => tcs.TrySetResult(true);

		try
		{
			if (proc.HasExited)
				return;

			proc.EnableRaisingEvents = true;
			proc.Exited += handler;
			// Checked again after subscribing because the process may exit between the first check
			// and the handler being attached, and Exited would then never be raised.
			if (proc.HasExited)
				tcs.TrySetResult(true);

			using var ts = new CancellationTokenSource(timeoutMs);
			ts.Token.Register(() => tcs.TrySetCanceled());

			try
			{
				await tcs.Task;
			}
			catch (OperationCanceledException) { }
		}
		finally
		{
			if(proc is not null)
				proc.Exited -= handler;
		}
	}

	public Task WaitForExitAsync() => WaitForExitAsync(this);
	public Task WaitForExitAsync(int timeoutMs) => WaitForExitAsync(this, timeoutMs);

	private EventWaitHandle? Win32CACtrlCEvent;
	private System.Timers.Timer? UpdateStateTimer;

	/// <summary>
	/// Setting the named event is preferred when the console assistant created one; otherwise a
	/// console Ctrl+C is generated for the process Id, and false is returned if the Id cannot be
	/// read, for example before the process starts.
	/// </summary>
	public bool SendWin32CTRLC()
	{
		if (Win32CACtrlCEvent != null)
		{
			try
			{
				Win32CACtrlCEvent.Set();
				return true;
			}
			catch { }
		}

		CtrlCSuppress.Suppress();
		uint pId;

		try
		{
			pId = (uint)Id;

		}
		catch
		{
			return false;
		}

		return NativeMethods.GenerateConsoleCtrlEvent(NativeMethods.CtrlEvents.CTRL_C_EVENT, pId);
	}

	public bool SendWin32CTRLBRK()
	{
		return NativeMethods.GenerateConsoleCtrlEvent(NativeMethods.CtrlEvents.CTRL_BREAK_EVENT, (uint)Id);
	}


	
	/// <summary>
	/// A non-empty Verb forces UseShellExecute. Metrics are off, so no child search or timer runs
	/// for processes started this way.
	/// </summary>
	public static AMPProcess Start(ProcessStartInfo info, string? AsUser = null, bool WithEvents = false, bool SensitiveArgs = false, bool SkipJobRegistration = false, bool IsTrivialProcess = false)
	{

		var ToReturn = new AMPProcess()
		{
			StartInfo = info,
			StartAsUnixUser = AsUser,
			EnableRaisingEvents = WithEvents,
			SensitiveCommandLine = SensitiveArgs,
			Win32SkipJobRegistration = SkipJobRegistration,
			MetricsMontioring = false,
			IsTrivialProcess = IsTrivialProcess
		};

		if (!string.IsNullOrWhiteSpace(info.Verb))
		{
			ToReturn.StartInfo.UseShellExecute = true;
		}

		ToReturn.Start();

		return ToReturn;
	}

	public IEnumerable<Process> Children => this.GetChildren();
	public Process? Parent => this.GetParent();

	private DataReceivedEventHandler? _outputDataReceived;
	private bool _outputForwarding;

	/// <summary>
	/// Handlers are stored in _outputDataReceived until Start runs; once _outputForwarding is set,
	/// each add or remove also goes straight to the base event. This lets handlers attached before
	/// or after Start both receive output, and lets HandleOutputPipe raise them directly.
	/// </summary>
	public new event DataReceivedEventHandler OutputDataReceived
	{
		add
		{
			lock (_syncLock)
			{
				_outputDataReceived += value;
				if (_outputForwarding)
				{
					base.OutputDataReceived += value;
				}
			}
		}
		remove
		{
			lock (_syncLock)
			{
				_outputDataReceived -= value;
				if (_outputForwarding)
				{
					base.OutputDataReceived -= value;
				}
			}
		}
	}

	public static string UnixEscapeParameter(string Input)
	{
		// Prefixes every character other than letters, digits, space, hyphen, underscore, dot, @
		// and $ with a backslash, so a'b becomes a\'b.
		return Input.RegexReplace("[^0-9a-z \\-_\\.@\\$]", "\\\\$0", RegexOptions.IgnoreCase);
	}

	public static string WindowsEscapeParameter(string Input)
	{
		return Input.Replace("\"", "\\\"");
	}

	public static string PlatformEscapeParameter(string Input)
	{
		if (!OperatingSystem.IsLinux())
		{
			return WindowsEscapeParameter(Input);
		}

		return UnixEscapeParameter(Input);
	}

	private string SetupUnityOutputPipe()
	{
		// The "n" format gives 32 hex digits with no hyphens; the server task runs in the
		// background and the name is returned at once so it can be passed to the child.
		var pipename = Guid.NewGuid().ToString("n");

		Task.Run(async () =>
		{
			await HandleOutputPipe(pipename);
		});

		return pipename;
	}

	private static DataReceivedEventArgs CreateMockDataReceivedEventArgs(string Data)
	{
		ArgumentNullException.ThrowIfNull(Data, nameof(Data));

		// DataReceivedEventArgs has no public constructor, so the object is created without
		// running one and its first declared private instance field is set to the line; this
		// relies on that field being the one that holds the data.
		var args = (DataReceivedEventArgs)RuntimeHelpers.GetUninitializedObject(typeof(DataReceivedEventArgs));

		var field = typeof(DataReceivedEventArgs)
			.GetFields(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance);

		if(field.Length == 0)
			throw new InvalidOperationException("Failed to find _data field!");

		field[0].SetValue(args, Data);

		return args;
	}

	public async Task HandleOutputPipe(string pipename)
	{
		var namedPipeServer = new NamedPipeServerStream(pipename);

		try
		{
			await namedPipeServer.WaitForConnectionAsync();
			using var sr = new StreamReader(namedPipeServer);

			while (!sr.EndOfStream)
			{
				// Only lines that begin with at least three printable ASCII characters (space
				// through tilde) are forwarded: "ok" is dropped and "abc" is passed on.
				if (await sr.ReadLineAsync() is { } line && line.IsMatch("^[ -~]{3,}", RegexOptions.None))
				{
					var args = CreateMockDataReceivedEventArgs(line);
					_outputDataReceived?.Invoke(this, args);
				}
			}

			namedPipeServer.Close();
		}
		finally
		{
			if(namedPipeServer is not null)
				await namedPipeServer.DisposeAsync();
		}
    }

	public new void Start()
	{
		//
		// Handling of monitoring
		//
		MonitorProc = this;

		if (!OperatingSystem.IsLinux())
		{
			if(!Win32SkipJobRegistration && JobHandler == null)
			{
				// A single static job handler is created on first use and shared by every later
				// start.
				JobHandler = new Win32JobHandler();
			}
		}

		lock (_syncLock)
		{
			if (_outputDataReceived is not null)
			{
				base.OutputDataReceived += _outputDataReceived;
			}

			_outputForwarding = true;
		}

		ILogger logger = LogProcessStarts ? Utilities.DefaultLogger : NullLogger.Default;

		var keptFilename = Path.GetFullPath(StartInfo.FileName);

		logger.Developer($"Starting process {keptFilename}");
		if (!string.IsNullOrWhiteSpace(StartInfo.WorkingDirectory))
		{
			logger.Debug($"Working Directory: {StartInfo.WorkingDirectory}");
		}

		if (!IsTrivialProcess)
		{
			LastExecutable = StartInfo.FileName;
			// GUIDs and password, username or key arguments are masked. For example, -password=abc
			// becomes -password=********** because the regex keeps the name, the separator and any
			// quote, and replaces only the value.
			LastArguments = !SensitiveCommandLine || LogSensitiveArgs 
				? StartInfo.Arguments.RegexReplace(MatchGuidRegex, ReplacedGuid, RegexOptions.IgnoreCase)
						   .RegexReplace(MatchPasswordArgRegex, ReplacedPassword, RegexOptions.IgnoreCase)
				: "Not available";
		}

		string baseFile = Path.GetFileNameWithoutExtension(StartInfo.FileName);

		if (!IsTrivialProcess)
		{
			if (!SensitiveCommandLine || LogSensitiveArgs)
			{
				if (SensitiveCommandLine && LogSensitiveArgs)
				{
					logger.Debug("----------------------------------------------------");
					logger.Debug("WARNING: The below line may contain sensitive data! ");
					logger.Debug("Be careful when sharing this line with other people!");
					logger.Debug("----------------------------------------------------");
				}
				if (!string.IsNullOrWhiteSpace(LastArguments))
				{
					logger.Debug($"Arguments: {LastArguments}");
				}
			}
			else
			{
				logger.Debug("Sensitive arguments, not logging.");
			}
		}

		// Checked against the original executable before any wrapper rewrites FileName, so a
		// missing target fails here instead of inside socat, su or the assistant.
		if (!File.Exists(keptFilename))
		{
			throw new FileNotFoundException(
				"AMP could not find the requested executable: '" + keptFilename + "'",
				StartInfo.FileName
			);
		}

		if (Win32RequiresConsoleAssistant && !OperatingSystem.IsLinux())
		{
			ConfigureConsoleAssistant(logger);
		}
		else if (LinuxRequiresBufferFix && OperatingSystem.IsLinux())
		{
			ConfigureSocat(logger);
			// ConfigureSocat has replaced FileName with the socat path, so the startup script
			// written below refers to socat; after the console assistant it still refers to the
			// original target.
			keptFilename = Path.GetFullPath(StartInfo.FileName);
		}

		if (ProduceStartupScripts && LogSensitiveArgs)
		{
			// Runs only when both flags are set, and blocks until the script is written; failures
			// are logged inside and do not stop the start.
			WriteStartupScript(keptFilename).GetAwaiter().GetResult();
		}

		if (RunningAsAlternateUser && OperatingSystem.IsLinux())
		{
			logger.Debug($"Starting process as user '{StartAsUnixUser}'");
			// Wraps whatever FileName and Arguments already hold, including a socat command, into
			// one su -c string. Embedded single quotes become '\'' so the outer quoting survives:
			// it's becomes it'\''s.
			StartInfo.Arguments = $"-l {StartAsUnixUser} -c 'export XDG_RUNTIME_DIR=/run/user/$(id -u); cd {EscapeForSingleQuotes(StartInfo.WorkingDirectory)}; {EscapeForSingleQuotes(StartInfo.FileName)} {EscapeForSingleQuotes(StartInfo.Arguments)}'";
			StartInfo.FileName = "su";
		}

		if (Environment.GetEnvironmentVariable("LOG_ENV_VARS") is not null)
		{
			if (StartInfo.EnvironmentVariables.Count > 0)
			{
				logger.Debug("Custom environment variables:");
				foreach (string key in StartInfo.EnvironmentVariables.Keys)
				{
					logger.Debug($"{key} : {StartInfo.EnvironmentVariables[key]}");
				}
			}
		}

		try
		{
			HiddenSubs.ForEach(kvp =>
			{
				StartInfo.Arguments = StartInfo.Arguments.Replace(kvp.Key, kvp.Value);
			});

			base.Start();
		}
		catch(Win32Exception wx)
		{
			logger.Debug($"Process exception: {wx.NativeErrorCode} / {wx.ErrorCode:x2} / {wx.HResult:x2}");
			throw;
		}

		if (!OperatingSystem.IsLinux())
		{
			if (!Win32SkipJobRegistration)
			{
                // A null JobHandler yields false and logs nothing; only an AddProcess call that
                // returns false is logged.
                if (!JobHandler?.AddProcess(Handle) ?? false)
                {
                    logger.Debug("Failed to register job process");
				}
			}
		}

		logger.Developer($"Started process with ID {Id}");

		LastPid = Id;

		if (MetricsMontioring)
		{
			UpdateMonitorProcess(baseFile);
			StartMonitoring();
		}
	}

	private static string EscapeForSingleQuotes(string? value)
	{
		// Null becomes an empty string, so a missing working directory produces a bare cd.
		return (value ?? string.Empty).Replace("'", "'\\''");
	}

	private void ConfigureSocat(ILogger log)
	{
		log.Debug("Using Linux buffer fix.");
		FileInfo targetApp = new FileInfo(StartInfo.FileName);
		// Envs that were added, not that were modified. If an existing env is removed, well... shucks!
		IEnumerable<string> addedEnvs = StartInfo.EnvironmentVariables.Keys.Cast<string>().Where(k => Environment.GetEnvironmentVariable(k) != StartInfo.EnvironmentVariables[k]);
		string envsForCd = string.Join(" ", addedEnvs.Select(k => $"\"{k}='{StartInfo.EnvironmentVariables[k]!.Replace("'","'\\\\''")}'\""));

		StartInfo.FileName = Utilities.GetEnvPathContaining("socat");
		// socat runs the target under a pseudo-terminal with echo disabled and relays it to its
		// own stdio, so the target sees a terminal while output is still redirected.
		StartInfo.Arguments = $"EXEC:\"{(envsForCd.Length > 0 ? "env " + envsForCd + " " : "")}{targetApp.FullName} {StartInfo.Arguments.Replace("'", "'\\''")}\",pty,ctty,echo=0 STDIO";
		base.OutputDataReceived += AMPProcess_OutputDataReceived;
	}

	private void UpdateMonitorProcess(string baseFile)
	{
		// With a wrapper, the started process is not the real program. This polls every 100 ms for
		// up to 10 seconds, blocking Start, for a child whose name matches the target file name,
		// first stepping into the su child when one is used.
		if ((LinuxRequiresBufferFix && OperatingSystem.IsLinux()) || Win32RequiresConsoleAssistant)
		{
			DateTime startedUpdate = DateTime.UtcNow;

			if (LinuxRequiresBufferFix && OperatingSystem.IsLinux() && RunningAsAlternateUser)
			{
				MonitorProc = ProcessExtensions.GetChildren(this).FirstOrDefault(p => p.ProcessName == "su") ?? this;
			}

			try
			{
				while ((DateTime.UtcNow - startedUpdate).TotalSeconds < 10)
				{
					Process? p = MonitorProc is null ? null : ProcessExtensions.GetChildren(MonitorProc).FirstOrDefault(child => child.ProcessName.Equals(baseFile, StringComparison.CurrentCultureIgnoreCase));
					
					// Excluding this process's own Id stops the loop from choosing the wrapper
					// itself when it has the same name.
					if (p is not null && p.Id != Id)
					{
						MonitorProc = p;
						break;
					}
					Thread.Sleep(100);
				}

				MonitorProc ??= this;
			}
			catch
			{
			}
		}
	}

	private void ConfigureConsoleAssistant(ILogger log)
	{
		log.Debug("Using Win32 console assistant.");
		FileInfo targetApp = new FileInfo(StartInfo.FileName);
		StartInfo.FileName = "AMPCA.exe";
		StartInfo.Arguments = "\"" + targetApp.FullName + "\" " + StartInfo.Arguments;
		if (OperatingSystem.IsWindows())
		{
			try
			{
				string eventName = $"AMPCA_CTRLC_{Guid.NewGuid():N}";
				// Manual-reset, so a set event stays signalled until the assistant observes it;
				// the name reaches the assistant through the AMPCA_CTRLC variable.
				Win32CACtrlCEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
				StartInfo.AddEnvironmentVariable("AMPCA_CTRLC", eventName);
			}
			catch (Exception ex)
			{
				log.Warning($"Could not create the console assistant shutdown event, stopping will fall back to terminating the application: {ex.Message}");
				Win32CACtrlCEvent = null;
			}
		}

		if (!StartInfo.RedirectStandardOutput)
		{
			log.Warning("The console assistant is enabled but this application has no readable console, so its CPID handshake will not be received.");
		}

		if (Win32CALongOutputMode)
		{
			StartInfo.AddEnvironmentVariable("AMPCA_LONG", "1");
		}
		if (Win32CAUnityCompatibility)
		{
			StartInfo.AddEnvironmentVariable("AMPCA_UNITY", SetupUnityOutputPipe());
			log.Debug("Using Unity compatibility mode.");
		}
		// Attached through the overriding event, and because forwarding is already on, it is also
		// attached to the base event and sees the assistant's output, including its CPID line.
		OutputDataReceived += AMPProcess_OutputDataReceived;
	}

	private async Task WriteStartupScript(string fullFilename)
	{
		try
		{
			StringBuilder contents = new();
			string envPrefix = OperatingSystem.IsLinux() ? "export" : "set";

			string comment = OperatingSystem.IsLinux() ? "#" : "REM";
			string extension = OperatingSystem.IsLinux() ? "sh" : "bat";
			string appName = Path.GetFileName(StartInfo.FileName);

			string Filename = $"{appName}-{DateTime.UtcNow.AsFileTimestamp()}.{extension}";
			string header = OperatingSystem.IsLinux() ? "#!/bin/bash" : "@ECHO OFF";
			// Literal braces are doubled to survive interpolation, leaving {0} placeholders that
			// string.Format fills with the current user name.
			string userChecker = OperatingSystem.IsLinux() ? $"if [ \"$USER\" != \"{{0}}\" ]; then echo This script must be run as the '{{0}}' user.; exit 1; fi" : $"if NOT \"%USERNAME%\"==\"{{0}}\" (echo This script must be run as the '{{0}}' user & pause & exit)";

			contents.AppendLine(header);
			contents.AppendLine($"{comment} Generated by AMP");

			contents.AppendLine(string.Format(userChecker, Environment.UserName));

			IEnumerable<string> addedEnvs = StartInfo.EnvironmentVariables.Keys.Cast<string>().Where(k => Environment.GetEnvironmentVariable(k) != StartInfo.EnvironmentVariables[k]);

			foreach (var Key in addedEnvs)
			{
				var Val = StartInfo.EnvironmentVariables[Key];

				contents.AppendLine($"{envPrefix} {Key}={Val}");
			}

			string workDir = string.IsNullOrWhiteSpace(StartInfo.WorkingDirectory) ? Path.GetFullPath(Path.GetDirectoryName(StartInfo.FileName)!) : Path.GetFullPath(StartInfo.WorkingDirectory);

			contents.AppendLine($"cd {(OperatingSystem.IsLinux() ? "" : "/d ")}\"{workDir}\"");
			// Only GUIDs are masked in the script; password-like arguments are written as they
			// are, which is why the caller requires LogSensitiveArgs.
			contents.AppendLine($"\"{fullFilename}\" {StartInfo.Arguments.RegexReplace(MatchGuidRegex, ReplacedGuid, RegexOptions.IgnoreCase)}");

			await File.WriteAllTextAsync(Filename, contents.ToString());

			if (OperatingSystem.IsLinux())
			{
				await Utilities.RunUtilityAsync(Utilities.UnixUtils.chmod, "+x " + Filename);
			}
		}
		catch (Exception ex)
		{
			Utilities.DefaultLogger.Warning("Unable to produce startup script");
			Utilities.DefaultLogger.WriteException(ex);
		}
	}

	private const string MatchGuidRegex = "[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}";
	private const string ReplacedGuid = "********-****-****-****-************";
	private const string MatchPasswordArgRegex = @"([\w\+\-\.]+?(?:password|username|key)[\w\+\-\.]*?)([\s=])(\\?['""]?)(\S+)\3";
	private const string ReplacedPassword = @"$1$2$3**********$3";

	[GeneratedRegex(@"CPID: (\d+)")]
	private static partial Regex MatchCPID();

	private void StartMonitoring()
	{
		StopTimer();

		// Requires MonitorProc to be set; if it has already exited, the old timer stays stopped
		// and no new one is made.
		if (!MonitorProc!.HasExited)
		{
			UpdateStateTimer = new System.Timers.Timer()
			{
				Interval = 1000,
				AutoReset = true,
			};

			UpdateStateTimer.Elapsed += UpdateStateTimer_Elapsed;

			UpdateStateTimer.Start();
		}
	}

	private void StopTimer()
	{
		if (UpdateStateTimer is not null)
		{
			UpdateStateTimer!.Elapsed -= UpdateStateTimer_Elapsed;

			UpdateStateTimer?.Stop();
			UpdateStateTimer?.Dispose();
			UpdateStateTimer = null;
		}
	}

	private void UpdateStateTimer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		lock (_syncLock)
		{
			try
			{
				// Sampling continues only while the monitored process is alive and, when it is a
				// separate child, while this wrapper process is also alive; otherwise, or on any
				// exception, the timer stops itself.
				if (!MonitorProc!.HasExited && (MonitorProc == this || !HasExited))
				{
					MonitorProc!.Refresh();

					CPUUsage = GetCPUUsage;
					MemoryUsageMB = GetRAMUsageMB;
					PhysicalRAMUsageMB = GetPhysicalRAMUsageMB;
					SwapUsageMB = GetPagedMemoryUsageMB;
					DiskIOUsage = GetDiskIOUsage;
				}
				else
				{
					StopTimer();
				}
			}
			catch
			{
				StopTimer();
			}
		}
	}

	/// <summary>
	/// The monitored tree is killed first and then this process's tree; if any step throws, one
	/// last tree kill of this process is attempted and its errors are ignored.
	/// </summary>
	public new void Kill()
	{
		StopTimer();

		MonitorProc?.Refresh();

		try
		{
			if (MonitorProc?.HasExited == false)
				MonitorProc!.Kill(true);

			Refresh();

			if (!HasExited)
				Kill(true);

		}
		catch
		{
			try
			{
				Kill(true);
			}
			catch { }
		}
	}

	private void AMPProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
	{
		if (e.Data is not null && e.Data.StartsWith("CPID"))
		{
			// Parses the digits after "CPID: ", so "CPID: 4242" makes process 4242 the monitored
			// one; the handler then detaches from the base event so later lines are not parsed.
			int pID = Convert.ToInt32(MatchCPID().Match(e.Data).Groups[1].Value);

			try
			{
				MonitorProc = Process.GetProcessById(pID);
			}
			catch (ArgumentException)
			{
				// Exited already.
			}
			catch (InvalidOperationException)
			{
				// Exited already.
			}

			base.OutputDataReceived -= AMPProcess_OutputDataReceived;
		}
		else
		{
			if (e.Data is null)
			{
				// Null data marks the end of the output stream, so the handler also detaches when
				// no CPID line ever arrived.
				base.OutputDataReceived -= AMPProcess_OutputDataReceived;
			}
		}
	}

	private TimeSpan previousProcessorTime = new(0);
	private DateTime previousMonitorTime = DateTime.UtcNow;

	public static int Clamp(int min, int max, int val)
	{
		// Bounds val to the range from min to max: Clamp(0, 100, 150) gives 100.
		return Math.Max(min, Math.Min(max, val));
	}

	public int MemoryUsageMB { get; private set; }
	public int PhysicalRAMUsageMB { get; private set; }
	public int SwapUsageMB { get; private set; }
	public int CPUUsage { get; private set; }
	public int DiskIOUsage { get; private set; }

	private int GetRAMUsageMB
	{
		get 
		{ 
			try
			{
				// Working set plus paged memory in bytes, truncated to MiB: 300 MiB plus 200 MiB
				// gives 500.
				return (int)((MonitorProc!.WorkingSet64 + MonitorProc.PagedMemorySize64) / 1024 / 1024);
			}
			catch
			{
				return 0;
			}
		}
	}

	private int GetPhysicalRAMUsageMB 
	{ 
		get
		{
			try
			{
				return (int)(MonitorProc!.WorkingSet64 / 1024 / 1024);
			}
			catch
			{
				return 0;
			}
		}
	}

	private int GetPagedMemoryUsageMB
	{
		get
		{
			try
			{
				return (int)(MonitorProc!.PagedMemorySize64 / 1024 / 1024);
			}
			catch
			{
				return 0;
			}
		}
	}

	private int GetCPUUsage
	{
		get
		{
			try
			{
				var ProcTime = MonitorProc!.TotalProcessorTime;
				DateTime Now = DateTime.UtcNow;

				// CPU time used since the last sample, over elapsed wall time multiplied by the
				// core count: 500 ms over 1000 ms on 4 cores gives 12.5, truncated to 12. Each
				// read moves the baseline, and the first read is measured from construction time.
				double usage = (ProcTime - previousProcessorTime).TotalMilliseconds /
						(Math.Max(NumberOfCPUCores, 1) * Now.Subtract(previousMonitorTime).TotalMilliseconds) * 100;
				previousMonitorTime = Now;
				previousProcessorTime = ProcTime;

				return (int)usage;
			}
			catch
			{
				return 0;
			}
		}
	}

	private int GetDiskIOUsage
	{
		get
		{
			if (OperatingSystem.IsWindows())
			{
				return GetWindowsDiskIOUsage();
			}

			return GetLinuxDiskIOUsage();
		}
	}

	[SupportedOSPlatform("windows")]
	private int GetWindowsDiskIOUsage()
	{
		lock (_syncLock)
		{
			return 0;
		}
	}

	private int GetLinuxDiskIOUsage()
	{
		lock (_syncLock)
		{
			try
			{
				long readBytes = 0;
				long writeBytes = 0;
				var procIOPath = $"/proc/{MonitorProc!.Id}/io";

				if (!File.Exists(procIOPath))
					return 0;

				var ioData = File.ReadAllLinesAsync(procIOPath).GetAwaiter().GetResult();

				foreach (var line in ioData)
				{
					if (line.StartsWith("read_bytes:"))
					{
						// Cutting past the label and one more character and then trimming leaves
						// only the number; write_bytes is one character longer, hence 13.
						readBytes = long.Parse(line[12..].Trim());
					}
					else if (line.StartsWith("write_bytes:"))
					{
						writeBytes = long.Parse(line[13..].Trim());
					}
				}

				var thisIoUsage = (readBytes + writeBytes) / 1024;
				// Returns KiB transferred since the previous read, about KiB per second at the
				// timer's one-second interval; the first read returns the whole running total
				// because oldIoUsage starts at 0.
				var delta = thisIoUsage - oldIoUsage;
				oldIoUsage = thisIoUsage;

				return (int)delta;
			}
			catch
			{
				return 0;
			}
		}
	}

	private long oldIoUsage = 0;

	protected override void Dispose(bool disposing)
	{
		// Releases the timer and the assistant's Ctrl+C event before the base process resources.
		UpdateStateTimer?.Close();
		Win32CACtrlCEvent?.Dispose();

		base.Dispose(disposing);
	}
}
