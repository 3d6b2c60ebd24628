/*
 * Defines the contract each hosted application exposes to its host: lifecycle actions, resource
 * readings, state with change notification and waiting, and fixed metadata about the module and
 * the platforms it supports. Each state change is reported through StateChanged with the previous
 * and next states.
 */
namespace ModuleShared;
public interface IApplicationWrapper
{
	Task<ActionResult> Start();
	void Stop();
	Task<ActionResult> Sleep();
	void Restart();
	void Kill();
	RunningTask Update();

	bool ReadyToUpdate { get; }

	int GetCPUUsage();
	int GetRAMUsage();
	int GetSwapUsage();
	int GetPhysicalRAMUsage();
	int MaxRAMUsage { get; }
	ApplicationState State { get; }
	DateTime StartTime { get; }

	TimeSpan Uptime { get; }

	/// <summary>
	/// Default used by implementations that do not override it.
	/// </summary>
	int ShutdownGraceSeconds => 30;

	event EventHandler<ApplicationStateChangeEventArgs>? StateChanged;

	/// <summary>
	/// Takes one or more states to wait for, and the result tells the caller which state was
	/// reached.
	/// </summary>
	Task<ApplicationState> WaitForStateAsync(params ApplicationState[] state);

	bool SupportsSleep { get; }

	string ApplicationName { get; }
	string ModuleName { get; }
	string ModuleAuthor { get; }

	SupportedOS SupportedOperatingSystems { get; }
	Architecture SupportedPlatforms { get; }
	bool CanRunVirtualized { get; }

	bool CanUpdateApplication { get; }

	string BaseDirectory { get; set; }
}

public class ApplicationStateChangeEventArgs : EventArgs
{
	public ApplicationStateChangeEventArgs(ApplicationState previous, ApplicationState next)
	{
		PreviousState = previous;
		NextState = next;
	}

	public ApplicationState PreviousState { get; private set; }
	public ApplicationState NextState { get; private set; }
}
