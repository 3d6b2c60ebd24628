using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
	public class TaskSummary
	{
		public Guid Id { get; set; }
		public bool IsCancellable { get; set; }
		public int ProgressPercent { get; set; }
		public bool IsIndeterminate { get; set; }
		public TaskState State { get; set; }
	}

	public class TaskStateChangedEventArgs : EventArgs
	{
		public TaskStateChangedEventArgs(TaskState OldState, TaskState NewState)
		{
			this.OldState = OldState;
			this.NewState = NewState;
		}
		public TaskState OldState { get; private set; }
		public TaskState NewState { get; private set; }
	}

	/// <summary>
	/// A tracked background operation whose changes are pushed to the task manager once updates are
	/// enabled. The static results below never go through a manager.
	/// </summary>
	public class RunningTask : ActionResult
	{

		public event EventHandler<TaskStateChangedEventArgs> StateChanged;
		public event EventHandler<TaskStateChangedEventArgs> TaskEnded;
		public event EventHandler<EventArgs> ProgressChanged;
		public event EventHandler<EventArgs> OnCancel;

		#region Properties

		/// <summary>
		/// SuppressUpdates allow you to initialize the task, then enable pushes later via EnableUpdates(), 
		/// unless Hidden
		/// </summary>
		private bool _SuppressUpdates = true;
		/// <summary>
		/// Hidden tasks stay suppressed even after EnableUpdates.
		/// </summary>
		private bool SuppressUpdates
		{
			get { return _SuppressUpdates || HideFromUI; }
			set { _SuppressUpdates = value; }
		}


		internal bool HasBeenRemoved { get; set; }
		public bool IsPrimaryTask { get; set; }

		public DateTime StartTime { get; private set; }
		public Guid Id { get; set; }
		public Guid? RemoteInstanceId { get; set; }
		public Guid? ParentTaskId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool HideFromUI { get; set; } //Don't display this task record
		public bool FastDismiss { get; set; } //If true, dismiss even if under 5 seconds
		/// <summary>
		/// A track for what the last pushed update time was.
		/// </summary>
		public DateTime LastUpdatePushed { get; internal set; }

		[JsonIgnore]
		public DateTime LastUpdateReceived { get; set; }

		private int _progressPercent;
		public int ProgressPercent
		{
			get
			{
				return _progressPercent;
			}
			set
			{
				// While suppressed, values are still stored but no events or pushes fire, so
				// nothing is sent until EnableUpdates or an explicit push.
				if (value != _progressPercent)
				{
					_progressPercent = value;
					if (SuppressUpdates)
						return;
					ProgressChanged?.Invoke(this, EventArgs.Empty);
					// Progress pushes are rate limited; state and indeterminate changes push
					// immediately.
					TaskManager?.PushTaskUpdates(this, true);
				}
			}
		}
		public string Speed { get; set; }
		public bool IsCancellable { get; set; }
		[JsonIgnore]
		public bool CancelPending { get; private set; }
		[JsonIgnore]
		public Guid Owner { get; private set; }
		public string Origin { get; private set; }
		public bool DontPropagate { get; set; }

		private bool _isIndeterminate;
		public bool IsIndeterminate
		{
			get { return _isIndeterminate; }
			set
			{
				if (value != _isIndeterminate)
				{
					_isIndeterminate = value;
					if (SuppressUpdates)
						return;
					TaskManager?.PushTaskUpdates(this, false);
				}
			}
		}

		private TaskState _State;
		public TaskState State
		{
			get
			{
				return _State;
			}
			set
			{
				if (value != _State)
				{
					var old = _State;
					_State = value;
					if (SuppressUpdates)
						return;
					StateChanged?.Invoke(this, new TaskStateChangedEventArgs(old, value));
					TaskManager?.PushTaskUpdates(this, false);
				}
			}
		}
		public string StateMessage { get; set; }


		[JsonIgnore]
		public IRunningTasksManager TaskManager { get; private set; }
		#endregion
		public DateTime? EndTime { get; private set; }

		#region Public Methods
		/// <summary>
		/// Ignored on non-cancellable tasks. This only flags cancellation and raises OnCancel; the
		/// running work must check CancelPending or respond to the event.
		/// </summary>
		public void Cancel()
		{
			if (!IsCancellable)
				return;
			CancelPending = true;
			State = TaskState.PendingCancellation;
			OnCancel?.Invoke(this, EventArgs.Empty);
		}

		public void EnableUpdates()
		{
			SuppressUpdates = false;
		}

		#endregion

		#region Constructors
		/// <summary>
		/// Creates a new task object
		/// </summary>
		/// <param name="source">The task maanager that owns this</param>
		public RunningTask(IRunningTasksManager source)
		{
			TaskManager = source;
			// Captures the caller's session at construction; with no session the owner is
			// Guid.Empty and the origin is empty.
			Owner = AmpSession.Current?.UserId ?? Guid.Empty;
			Origin = AmpSession.Current?.LastInvokedMethod ?? String.Empty;
			StartTime = DateTime.UtcNow;
			LastUpdatePushed = DateTime.UtcNow;
			// A new task starts as successful until End sets a failing state.
			Status = true;
		}

		[JsonConstructor]
		private RunningTask() { }

		#endregion

		#region Static Results

		/// <summary>
		/// Shared singletons; callers must not mutate them, since every user of Success or Failure
		/// sees the same instance.
		/// </summary>
		[JsonIgnore]
		public static RunningTask Success { get; } = new RunningTask(true);

		[JsonIgnore]
		public static RunningTask Failure { get; } = new RunningTask(false);

		[JsonIgnore]
		public static RunningTask AccessDenied { get; } = new RunningTask(false, "Access Denied. You do not have permission to perform this operation");

		//Success from base without putting in task maanger
		private RunningTask(bool Status) : base(Status)
		{
			// Updates are suppressed by default, so setting State here raises no events and needs
			// no manager.
			State = Status ? TaskState.Finished : TaskState.Failed;
		}

		//Failure from base without putting in task maanger
		private RunningTask(bool Status, RawString Reason) : base(Status, Reason)
		{
			State = Status ? TaskState.Finished : TaskState.Failed;
		}

		//Failure from base without putting in task maanger
		private RunningTask(bool Status, FormattableString Reason) : base(Status, Reason)
		{
			State = Status ? TaskState.Finished : TaskState.Failed;
		}

		private RunningTask(bool Status, FormattableString Reason, string SupportURL, FormattableString SupportTitle) : base(Status, Reason, SupportURL, SupportTitle)
		{
			State = Status ? TaskState.Finished : TaskState.Failed;
		}

		private RunningTask(bool Status, RawString Reason, string SupportURL, RawString SupportTitle) : base(Status, Reason, SupportURL, SupportTitle)
		{
			State = Status ? TaskState.Finished : TaskState.Failed;
		}

		#endregion

		#region Failure Reasons

		public static RunningTask AccessDeniedReason(FormattableString Reason)
		{
			return new RunningTask(false, Reason);
		}
		public static RunningTask AccessDeniedReason(RawString Reason)
		{
			return new RunningTask(false, Reason);
		}

		public static RunningTask FailureReason(RawString Reason)
		{
			return new RunningTask(false, Reason);
		}

		public static RunningTask FailureReason(FormattableString Reason)
		{
			return new RunningTask(false, Reason);
		}

		public static RunningTask FailureReason(RawString Reason, string SupportURL, RawString SupportTitle = null)
		{
			return new RunningTask(false, Reason, SupportURL, SupportTitle);
		}

		public static RunningTask FailureReason(FormattableString Reason, string SupportURL, FormattableString SupportTitle = null)
		{
			return new RunningTask(false, Reason, SupportURL, SupportTitle);
		}

		/// <summary>
		/// Generate a RunningTask instance from a bool. Not managed by a task manager
		/// </summary>
		/// <param name="value">Bool samole vakye</param>
		/// <returns>True or False canned results</returns>
		public static RunningTask FromBool(bool value)
		{
			if (!value)
				return Failure;
			return Success;
		}

		#endregion

		#region Task is running code

		/// <summary>
		/// Push current updates to the service, possibly rate limiting based on when the last push was
		/// </summary>
		/// <param name="RateLimited"></param>
		public void PushUpdates(bool RateLimited = false)
		{
			TaskManager?.PushTaskUpdates(this, RateLimited);
		}

		/// <summary>
		/// End the task if not already ended with the given state
		/// </summary>
		/// <param name="NewState">The type of state.</param>
		/// <param name="Reason">A textual description of the state</param>
		public void End(TaskState NewState = TaskState.Finished, string Reason = "")
		{
			var prevState = State;
			EndTime = DateTime.UtcNow;
			if (String.IsNullOrEmpty(StateMessage))
				StateMessage = Reason;
			if (String.IsNullOrEmpty(this.Reason))
				this.Reason = Reason;
			State = NewState;

			if (NewState == TaskState.Failed || NewState == TaskState.UserActionRequired || NewState == TaskState.Cancelled || NewState == TaskState.TimedOut)
				Status = false;

			//If the task hasn't run at least 5 seconds, wait.
			var runtime = EndTime.Value - StartTime;
			// Tasks shorter than 5 seconds stay visible until 5 seconds after StartTime; e.g.
			// ending at 1.2s delays removal by 3800ms. FastDismiss skips the wait.
			if (runtime.TotalSeconds < 5 && !FastDismiss)
				Task.Run(async () => { await Task.Delay(5000 - (int)runtime.TotalMilliseconds); TaskManager?.RemoveTask(this); });
			else
				TaskManager?.RemoveTask(this);

			// Raised even when updates are suppressed, unlike StateChanged, which lets
			// WaitForCompletionAsync work on suppressed tasks.
			TaskEnded?.Invoke(this, new TaskStateChangedEventArgs(prevState, NewState));
		}



		/// <summary>
		/// timeout is in milliseconds; 0 or less waits indefinitely. On timeout the returned task
		/// is cancelled and throws TaskCanceledException.
		/// </summary>
		public async Task<TaskState> WaitForCompletionAsync(int timeout = 0)
		{
			// Early-out if already in terminal state
			if (IsEndState(State))
				return State;

			// Asynchronous continuations keep the awaiting code from running inline inside End on
			// the thread that raised TaskEnded.
			var tcs = new TaskCompletionSource<TaskState>(TaskCreationOptions.RunContinuationsAsynchronously);

			// Attach temporary handler
			void handler(object sender, TaskStateChangedEventArgs e)
			{
				if (IsEndState(e.NewState))
					tcs.TrySetResult(e.NewState);
			}

			// A task that ends between the early check and this subscription is caught by the
			// second check.
			TaskEnded += handler;
			if (IsEndState(State))
				tcs.TrySetResult(State);

			try
			{
				// Optional timeout support

				CancellationTokenSource cts = timeout > 0
					? new CancellationTokenSource(timeout)
					: null;

				using (cts)
				using (cts?.Token.Register(() => tcs.TrySetCanceled()))
				{
					return await tcs.Task.ConfigureAwait(false);
				}
			}
			finally
			{
				TaskEnded -= handler;
			}
		}

		private static bool IsEndState(TaskState state)
		{
			return state == TaskState.Failed
				|| state == TaskState.Finished
				|| state == TaskState.Cancelled
				|| state == TaskState.UserActionRequired
				|| state == TaskState.TimedOut;
		}



		private bool HasEnded => IsEndState(State);

		/// <summary>
		/// Helper Code to run the task using the value given as the functional block and returning the task for chaining
		/// </summary>
		/// <param name="value">Action to run in the context of a task</param>
		/// <returns>The RunningTask</returns>
		public RunningTask Run(Action<RunningTask> value)
		{
			Task.Run(() =>
			{
				try
				{
					value(this);
				}
				catch (Exception ex)
				{
					EndFromException(ex);
					return;
				}

				// Only finish normally if nothing else has ended the task
				if (!HasEnded)
				{
					End();
				}
			});

			return this;
		}


		public RunningTask RunAsync(Func<RunningTask, Task> value)
		{
			Task.Run(async () =>
			{
				try
				{
					await value(this);
				}
				catch (Exception ex)
				{
					EndFromException(ex);
					return;
				}

				// Only finish normally if nothing else has ended the task
				if (!HasEnded)
				{
					End();
				}
			});

			return this;
		}

		/// <summary>
		/// OperationCanceledException ends the task as Cancelled without logging; any other
		/// exception is logged and ends it as Failed. Both do nothing if the task has already
		/// ended.
		/// </summary>
		private void EndFromException(Exception ex)
		{
			// If already terminal, ignore
			if (ex is OperationCanceledException)
			{
				if (!HasEnded)
				{
					End(TaskState.Cancelled, "The operation was cancelled.");
				}
				return;
			}


			Utilities.DefaultLogger.Error($"Task '{Name}' failed: {ex.Message}");
			Utilities.DefaultLogger.WriteExceptionDebug(ex);


			if (!HasEnded)
			{
				End(TaskState.Failed, ex.Message);
			}
		}


		#endregion

		public override string ToString()
		{
			return $"{Name} - {State}";
		}
	}

	public interface IRunningTasksManager
	{
		RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false);

		/// <summary>
		/// A persistent task is a primary task.
		/// </summary>
		RunningTask CreateTask(string Name, string Description, bool indeterminate, bool persistent) => CreateTask(Name, Description, Indeterminate: indeterminate, PrimaryTask: persistent);
		void RemoveTask(RunningTask Task);
		RunningTask GetTaskByID(Guid Id);
		void PushTaskUpdates(RunningTask Task, bool RateLimit = false);
		ActionResult DismissAll(Guid userId, bool otherUsers = false);

		/// <summary>
		/// Runs work under a hidden, non-propagating task, so the UI is never notified of it.
		/// </summary>
		public RunningTask RunAsync(Func<RunningTask, Task> func)
		{
			return CreateTask("HIDDEN", "", Hidden: true, DontPropagate: true).RunAsync(func);
		}

		public RunningTask RunAsync(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false, Func<RunningTask, Task> func = null)
		{
			return CreateTask(Name, Description, Cancellable, Indeterminate, WithId: WithId, Hidden: Hidden, DontPropagate: DontPropagate).RunAsync(func);
		}
	}


}
