/*
 * Runs The Forest dedicated server as a child process. It installs or updates the server files
 * through the shared SteamCMD helper, builds the command line from tagged settings, and tracks a
 * State value that every control method reads and writes. Stop, Kill and Restart set Stopping or
 * Restarting before they kill the process, and the Exited handler reads that state to tell a
 * requested stop from a crash and to decide whether to start again. All paths derive from the
 * SteamCMD path plus the current app's ID, so PostInit must set CurrentApp before Start or Update
 * runs.
 */
using System.Diagnostics;
using ModuleShared;
using steamcmdplugin;

namespace TheForestModule
{
	public class ForestServerApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
	{
		private readonly ModuleMain module;
		/// <summary>
		/// Maps each OS to the server executable's name. ServerFile looks it up by module.os, so an
		/// OS without an entry throws KeyNotFoundException.
		/// </summary>
		private readonly Dictionary<SupportedOS, string> SRCDSAppPath;
		private readonly string ConfigFile;

		/// <summary>
		/// A list of users currently connected to the server
		/// </summary>
		public List<SimpleUser> Users { get; private set; }
		/// <summary>
		/// Read from the stored Max Players setting on each access, so a changed setting is seen
		/// without rebuilding this object.
		/// </summary>
		public int MaxUsers => module.settings.Config.ServerPlayers;

		/// <summary>
		/// A friendly name of the game server
		/// </summary>
		public string ApplicationName => "The Forest Dedicated Server";

		/// <summary>
		/// A module-friendly type name for the game
		/// Should not contain spaces
		/// </summary>
		public string ModuleName => "TFDSAdmin";

		public override SupportedOS SupportedOperatingSystems => SupportedOS.Windows;

		/// <summary>
		/// The base directory of the game server
		/// </summary>
		public string BaseDirectory { get => module.settings.Config.SteamCMDPath; set => module.settings.Config.SteamCMDPath = value; }
		public event EventHandler<UserEventArgs>? UserJoins;
		public event EventHandler<UserEventArgs>? UserLeaves;

		[ScheduleableEvent( "The Forest Server stops unexpectedly" )]
		public event EventHandler<ServerStoppedEventArgs>? UnexpectedStop;

		[ScheduleableEvent( "The Forest Server stops normally" )]
		public event EventHandler<ServerStoppedEventArgs>? NormalStop;

		public ForestServerApp ( ModuleMain module ) : base( null )
		{
			this.module = module;

			Users = [];

			SRCDSAppPath = new Dictionary<SupportedOS, string>()
			{
				{ SupportedOS.Windows, "TheForestDedicatedServer.exe" },
				{ SupportedOS.Linux, "TheForestDedicatedServer" }
			};

			ConfigFile = "Server.cfg";
		}

		internal void PostInit ()
		{
			module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;

			// CurrentApp is read below through a null-forgiving access, so it must be set here
			// before any path property is used.
			module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo( 556450 );
		}

		/// <summary>
		/// A finished update leaves the server Stopped and ready to start. An error marks it
		/// Failed.
		/// </summary>
		private void Steamcmd_UpdateProgressChange ( object? sender, Steamcmdhelper.UpdateProgressChangedEventArgs e )
		{
			// Finished is checked before Error, so an event with both flags set counts as
			// finished.
			if ( e.Finished )
			{
				State = ApplicationState.Stopped;
				InstallOxide();
			}
			else if ( e.Error )
			{
				State = ApplicationState.Failed;
			}
		}

		private Steamcmdhelper.AppInfo CurrentApp => module.steamcmd.CurrentApp!;
		/// <summary>
		/// For example, with the default SteamCMDPath of ./TheForest/, the server lives in a folder
		/// named by the app ID under it, and on Windows ServerFile adds
		/// TheForestDedicatedServer.exe to that.
		/// </summary>
		private string WorkingDir => Path.Combine( module.settings.Config.SteamCMDPath, CurrentApp.ID.ToString() );
		private string ServerFile => Path.Combine( WorkingDir, SRCDSAppPath[ module.os ] );
		private string SavesDir => Path.Combine( WorkingDir, "Saves" );

		public bool IsGameServerInstalled () => File.Exists( ServerFile );

		public void Kill ()
		{
			// Only a process that is starting, running or in some other non-idle state is marked
			// Stopping. This makes its exit count as a normal stop.
			if ( State != ApplicationState.Stopped )
			{
				State = ApplicationState.Stopping;

				ApplicationProcess?.Kill();
			}
		}

		/// <summary>
		/// Setting Restarting before the kill makes ApplicationProcess_Exited count the exit as
		/// normal and call Start again.
		/// </summary>
		public void Restart ()
		{
			State = ApplicationState.Restarting;

			ApplicationProcess?.Kill();
		}

		public Task<ActionResult> Sleep ()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// A new process object is built on every start, so the handlers attached below belong to
		/// that object alone and do not pile up across restarts.
		/// </summary>
		private void SetupProcess ()
		{
			ApplicationProcess = new AMPProcess()
			{
				Win32RequiresConsoleAssistant = true,
				Win32CAUnityCompatibility = true
			};

			List<string> arguments =
				[
					"-console",
					"-nographics",
					"-batchmode",
					$"-configfilepath \"{ConfigFile}\"",
					$"-savefolderpath \"{SavesDir}\"",
				];

			if ( module.settings.Config.EnableVAC )
			{
				arguments.Add( "-enableVAC" );
			}

			// Make sure the directory exists before writing to it
			Directory.CreateDirectory( SavesDir );

			// Union keeps the fixed arguments first and drops exact duplicates. Each tagged
			// setting with a non-blank value becomes one argument. A tag that starts with a dash
			// is passed bare; any other key gets a dash and a quoted value. So servername set to
			// My Server gives -servername "My Server", -veganmode stays as it is, and an empty
			// ServerName is left out.
			string args =
				string.Join( " ",
					arguments.Union(
						module.settings.GetAllTaggedValues( true, true )
							.Where( kvp => !string.IsNullOrWhiteSpace( kvp.Value.ToString() ) )
							.Select( kvp => kvp.Key.StartsWith( '-' ) ? kvp.Key : $"-{kvp.Key} \"{kvp.Value}\"" )
					)
				);

			ApplicationProcess.StartInfo = new ProcessStartInfo()
			{
				RedirectStandardOutput = false,
				RedirectStandardInput = false,
				RedirectStandardError = false,
				ErrorDialog = false,
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = WorkingDir,
				FileName = ServerFile,
				Arguments = args,
			};
			// Exited is raised only with EnableRaisingEvents set.
			ApplicationProcess.EnableRaisingEvents = true;
			ApplicationProcess.Exited += ApplicationProcess_Exited;
			ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
			ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
		}

		private void ApplicationProcess_OutputDataReceived ( object sender, DataReceivedEventArgs e )
		{
			var data = e.Data!;
			var ce = new ConsoleEntry() { Contents = data };

			// Lines that ProcessOutput reports as handled, and blank lines, are kept out of both
			// the console and the log.
			if ( !ProcessOutput( data ) && !string.IsNullOrWhiteSpace( data ) )
			{
				AddConsoleEntry( ce );
				module.log.ConsoleOutput( data );
			}
		}

		private void ApplicationProcess_Exited ( object? sender, EventArgs e )
		{
			if ( sender is not Process p ) return;

			// An exit that Stop, Kill or Restart did not announce with Stopping or Restarting is
			// treated as a crash.
			var doKill = State != ApplicationState.Stopping && State != ApplicationState.Restarting;
			var restart = State == ApplicationState.Restarting;
			// The old state is saved in locals and then reset, so event handlers and the Start
			// call below see Stopped.
			State = ApplicationState.Stopped;

			if ( doKill )
			{
				module.log.Warning( $"The application stopped unexpectedly. Exit code {p.ExitCode}" );

				UnexpectedStop?.Invoke( this, new ServerStoppedEventArgs( DateTime.UtcNow ) );
			}
			else
			{
				module.log.Info( "The server stopped successfully" );

				NormalStop?.Invoke( this, new ServerStoppedEventArgs( DateTime.UtcNow ) );
			}

			// Reset the user list (No users connected)
			Users.Clear();

			if ( restart )
			{
				Start();
			}
		}

		[ScheduleableTask( "" )]
		public Task<ActionResult> Start ()
		{
			// A missing executable triggers an install through Update, and an exception from it
			// marks the server Failed.
			if ( !IsGameServerInstalled() )
			{
				try
				{
					Update();
				}
				catch
				{
					State = ApplicationState.Failed;
					return ActionResult.Failure;
				}
			}

			State = ApplicationState.Starting;

			// If the executable is still missing after Update, the start fails with a warning.
			if ( !IsGameServerInstalled() )
			{
				State = ApplicationState.Failed;

				module.log.Warning( "The Forest Server is not installed!" );

				return ActionResult.Failure;
			}

			SetupProcess();

			StartTime = DateTime.UtcNow;

			ApplicationProcess.Start();

			// Ready is set as soon as the process launches, without waiting for any output from
			// the server.
			State = ApplicationState.Ready;

			return ActionResult.Success;
		}

		[ScheduleableTask( "" )]
		public void Stop ()
		{
			// With no server process (never started, or already ended) there is nothing to stop,
			// and the state is left stopped.
			if ( ApplicationProcess == null || State == ApplicationState.Stopped )
			{
				State = ApplicationState.Stopped;
				return;
			}

			State = ApplicationState.Stopping;

			ApplicationProcess.Kill();
		}

		[ScheduleableTask( "" )]
		public RunningTask Update ()
		{
			// When the server is not Stopped, this call only stops it and returns Success; no
			// update runs here.
			if ( State != ApplicationState.Stopped )
			{
				Stop();

				return RunningTask.Success;
			}

			// The state stays Updating until Steamcmd_UpdateProgressChange sees Finished or Error.
			State = ApplicationState.Updating;

			return module.steamcmd.UpdateAndInstallApplication( ApplicationName );
		}

		static void InstallOxide ()
		{
		}

		public void WriteLine ( string message )
		{
			InjectOutput( "AMP", "AMP: This application does not have a writable console." );
		}
	}
}
