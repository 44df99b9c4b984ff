using System;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;


namespace JalteNor
{
/// <summary>
/// HiResBackgroundWorker class that extends the BackgroundWorker class with default constructors and extensive
/// reporting/result capabilities from the DoWork function.<br/>
/// <br/>
/// This class is different from BackgroundWorker because it keeps some internal events and arguments, passes along
/// some prevailing mechanics, and also synthesizes, tracks, and provides additional hi-precision timing and status information.<br/>
/// <br/>
/// It was developed to mitigate all the uncertainty and ambiguity found in the BackgroundWorker class.<br/>
/// These includes things like:<br/>
/// Mitigating invalid call/operation qualifier ambiguity (eg. HasProgressHandler/though the class handles this automatically)<br/>
/// Mitigating event/event argument/user memory variable/software state pollution (sequential workflow pollutions).<br/>
/// Mitigating workflow event hole creation/event skip creation (eg. the workflow does not always consistently/reliably skip/bypass/hole-create<br/>
/// &nbsp;events during certain race conditions; in some cases, inconsistent/unreliable hole-creation may actually cause neverending processes
/// especially in asynchronous situations)<br/>
/// Mitigating visibility of compromises of conceptual distinctions because of automation (eg. making complete sense out of the
/// chronological and sequential workflow sequence, flow, and logic hidden within these six events: DoWork/ProgressChanged/RunWorkerCompleted/<br/>
/// &nbsp;Pause/Continue/Stop, and also understanding which functions as a stimulus/response pair should be used to achieve a desired functional
/// result).
/// </summary>
	public class HiResBackgroundWorker : BackgroundWorker
	{
		/// <summary>
		/// The single accumulated state object, merged from every DoWork, progress and completion
		/// argument. All Status and timing properties read from it.
		/// </summary>
		private	HiResEventArgs		lastHiResEventArgs	= null;

		/// <summary>
		/// This flag gates posting reports. The base WorkerReportsProgress is always true, so
		/// base.ReportProgress never throws.
		/// </summary>
		private	bool			reportsProgress		= true;
		private	bool			supportsCancellation	= false;

		private	bool			haveProgressEventHandler	= false;
		private	bool			haveCompletedEventHandler	= false;

		/// <summary>
		/// The first report is always posted regardless of rate, and it starts the hi-res timer.
		/// </summary>
		private	bool			firstProgress		= true;
		/// <summary>
		/// Once set, no further reports are posted for this worker instance.
		/// </summary>
		private	bool			lastProgress		= false;
		private	bool			hasReportedProgress	= false;

		private	bool			pauseRequested		= false;
		private	bool			stopRequested		= false;
		/// <summary>
		/// After construction, adding DoWork, ProgressChanged or RunWorkerCompleted handlers
		/// throws. Handlers come only from the constructors.
		/// </summary>
		private	bool			doneInit		= false;
		private	bool			isCompleted		= false;

		/// <summary>
		/// Minimum spacing between reports re-posted while paused. Default is 1 s.
		/// </summary>
		private	TimeSpan		pauseRate		= new TimeSpan(0,0,1);
		private	TimeSpan		pauseReport		= new TimeSpan();

		private	TimeSpan		lastReport		= new TimeSpan();

		/// <summary>
		/// Constructs a HiResBackgroundWorker with the specified DoWork event handler installed
		/// </summary>
		/// <param name="doWorkEventHandler">An event handler for the do work event</param>
		public HiResBackgroundWorker(EventHandler doWorkEventHandler)
		{
			HiResConstruct("", false, doWorkEventHandler, null, null);
		}

		/// <summary>
		/// Constructs a HiResBackgroundWorker with a name and the specified DoWork event handler installed
		/// </summary>
		/// <param name="name">The internally used name for the worker</param>
		/// <param name="doWorkEventHandler">An event handler for the do work event</param>
		public HiResBackgroundWorker(string name, EventHandler doWorkEventHandler)
		{
			HiResConstruct(name, false, doWorkEventHandler, null, null);
		}

		/// <summary>
		/// Constructs a HiResBackgroundWorker with a reported progress option, and the specified DoWork/ProgressChanged/RunWorkerCompleted event
		/// handlers installed
		/// </summary>
		/// <param name="reportsProgress">A boolean value indicating whether or not this background worker should report progress, DOES NOT report
		/// progress unless a progress handler is specified</param>
		/// <param name="workerEventHandler">A single event handler for all events</param>
		public HiResBackgroundWorker(bool reportsProgress, EventHandler workerEventHandler)
		{
			HiResConstruct("", reportsProgress, workerEventHandler, workerEventHandler, workerEventHandler);
		}

		/// <summary>
		/// Constructs a HiResBackgroundWorker with a name and a reported progress option, and the specified DoWork/ProgressChanged/RunWorkerCompleted
		/// event handlers installed
		/// </summary>
		/// <param name="name">The internally used name for the worker</param>
		/// <param name="reportsProgress">A boolean value indicating whether or not this background worker should report progress, DOES NOT report
		/// progress unless a progress handler is specified</param>
		/// <param name="workerEventHandler">A single event handler for all events</param>
		public HiResBackgroundWorker(string name, bool reportsProgress, EventHandler workerEventHandler)
		{
			HiResConstruct(name, reportsProgress, workerEventHandler, workerEventHandler, workerEventHandler);
		}

		/// <summary>
		/// Constructs a HiResBackgroundWorker with a reported progress option, and the specified DoWork/ProgressChanged/RunWorkerCompleted event
		/// handlers installed
		/// </summary>
		/// <param name="reportsProgress">A boolean value indicating whether or not this background worker should report progress, DOES NOT report
		/// progress unless a progress handler is specified</param>
		/// <param name="doWorkEventHandler">The event handler for the DoWork event</param>
		/// <param name="progressEventHandler">The event handler for the ReportProgress event</param>
		/// <param name="completedEventHandler">The event handler for the RunWorkerCompleted event</param>
		public HiResBackgroundWorker(bool reportsProgress, EventHandler doWorkEventHandler, EventHandler progressEventHandler, EventHandler completedEventHandler)
		{
			HiResConstruct("", reportsProgress, doWorkEventHandler, progressEventHandler, completedEventHandler);
		}

		/// <summary>
		/// Constructs a HiResBackgroundWorker with a reported progress option, and the specified DoWork/ProgressChanged/RunWorkerCompleted event
		/// handlers installed
		/// </summary>
		/// <param name="name">The internally used name for the worker</param>
		/// <param name="reportsProgress">A boolean value indicating whether or not this background worker should report progress, DOES NOT report
		/// progress unless a progress handler is specified</param>
		/// <param name="doWorkEventHandler">The event handler for the DoWork event</param>
		/// <param name="progressEventHandler">The event handler for the ReportProgress event</param>
		/// <param name="completedEventHandler">The event handler for the RunWorkerCompleted event</param>
		public HiResBackgroundWorker(string name, bool reportsProgress, EventHandler doWorkEventHandler, EventHandler progressEventHandler,
			EventHandler completedEventHandler)
		{
			HiResConstruct(name, reportsProgress, doWorkEventHandler, progressEventHandler, completedEventHandler);
		}


		/// <summary>
		/// Constructs a HiResBackgroundWorker.<br/>
		/// This code manages non-null event handlers.
		/// </summary>
		/// <param name="name">The internally used name for the worker</param>
		/// <param name="reportsProgress">A boolean value indicating whether or not this background worker should report progress, DOES NOT report
		/// progress unless a progress handler is specified</param>
		/// <param name="doWorkEventHandler">The event handler for the DoWork event</param>
		/// <param name="progressEventHandler">The event handler for the ReportProgress event</param>
		/// <param name="completedEventHandler">The event handler for the RunWorkerCompleted event</param>
		private void HiResConstruct(string name, bool reportsProgress,
			EventHandler doWorkEventHandler, EventHandler progressEventHandler, EventHandler completedEventHandler)
		{
			// State is created before anything else because the Name and Status properties read
			// it.
			lastHiResEventArgs	= new HiResEventArgs(name);

			this.reportsProgress	= reportsProgress;

			// The base always allows reporting, and the base cancellation flag stays false. Stop
			// therefore never calls base.CancelAsync, and the run ends only when DoWork polls
			// CanContinue.
			base.WorkerReportsProgress	= true;
			base.WorkerSupportsCancellation	= false;

			if (doWorkEventHandler != null)		DoWork			+= new DoWorkEventHandler(doWorkEventHandler);
			if (progressEventHandler != null)	ProgressChanged		+= new ProgressChangedEventHandler(progressEventHandler);
			haveProgressEventHandler	= (progressEventHandler != null);
			// With no progress handler, reporting is forced off, and the WorkerReportsProgress
			// setter and ToggleReporting can never turn it back on.
			if (!haveProgressEventHandler)		this.reportsProgress = false;
			if (completedEventHandler != null)	RunWorkerCompleted	+= new RunWorkerCompletedEventHandler(completedEventHandler);
			haveCompletedEventHandler	= (completedEventHandler != null);

			// Set last, so the event add accessors used above still work during construction.
			doneInit		= true;
		}

		/// <summary>
		/// The DoWork EventHandler<br/>
		/// <br/>
		/// Handlers can only be installed through the constructors.
		/// </summary>
		public event	DoWorkEventHandler		DoWork
		{
			add
			{
				// Only adding handlers is blocked after construction. Removing them is still
				// allowed.
				if (doneInit)	throw new InvalidOperationException("This event cannot be added directly");
				base.DoWork	+= value;
			}
			remove
			{
				base.DoWork	-= value;
			}
		}

		/// <summary>
		/// This function is hidden from BackgroundWorker and manages DoWork eventargs KNOWN as HiResEventArgs instances<br/>
		/// If the function call is made with a HiResEventArgs instance, then we merge the previously known information with the new information<br/>
		/// before the argument is passed on to the DoWork function.
		/// </summary>
		/// <param name="argument">The arguments for DoWork</param>
		public void RunWorkerAsync(Object argument)
		{
			if (CanStart)
			{
				// The argument is merged into the accumulated state before the thread starts.
				// DoWork still receives the caller's own object, not the merged one.
				ProcessDoWorkEventArgs(new DoWorkEventArgs(argument));
				// Cleared before the run is queued, so a run that completes at once keeps its
				// true. A stale true would otherwise make IsCompleted report an old run as done.
				isCompleted		= false;
				base.RunWorkerAsync(argument);
			}
		}

		/// <summary>
		/// This is an internal function that manages DoWork eventargs FROM any caller<br/>
		/// <br/>
		/// If the function call is made with a HiResEventArgs instance, then we merge the previously known information with the new information<br/>
		/// otherwise the plain DoWork event arguments are copied.
		/// </summary>
		/// <param name="e">The contents of doWorkEventArgs.Argument must be able to be cast to HiResEventArgs or they will be completely overwritten</param>
		/// <returns>An indicator of if the work can continue or work should be canceled</returns>
		private bool ProcessDoWorkEventArgs(DoWorkEventArgs e)
		{
			// Only an exact HiResEventArgs is merged, so subclasses are treated as plain
			// arguments.
			if (e.Argument == null || (e.Argument.GetType() != typeof(HiResEventArgs)))
			{
				lastHiResEventArgs.CopyDoWorkEventArgs(e);
			}
			else
			{
				lastHiResEventArgs.CopySubHiResEventArgs(e.Argument as HiResEventArgs);
				lastHiResEventArgs.lastEvent	= WorkerEvent.DoWork;
			}

			return (!CancellationPending || !WorkerSupportsCancellation);
		}

		/// <summary>
		/// The ProgressChanged EventHandler<br/>
		/// <br/>
		/// Handlers can only be installed through the constructors.
		/// </summary>
		public event	ProgressChangedEventHandler	ProgressChanged
		{
			add
			{
				if (doneInit)	throw new InvalidOperationException("This event cannot be added directly");
				base.ProgressChanged	+= value;
			}
			remove
			{
				base.ProgressChanged	-= value;
			}
		}

		/// <summary>
		/// Enables or disables progress reporting, only if a ProgressChanged event handler is installed
		/// </summary>
		public bool WorkerReportsProgress
		{
			get
			{
				return reportsProgress;
			}
			set
			{
				if (haveProgressEventHandler)	reportsProgress	= value;
			}
		}

		/// <summary>
		/// This function is hidden from BackgroundWorker and manages ReportProgress eventargs KNOWN as HiResEventArgs instances<br/>
		/// If the function call is made with a HiResEventArgs instance, then we merge the previously known information with the new information<br/>
		/// Then we stick in the HiResEventArgs instance for the ProgressChanged function per-cycle argument anyway.<br/>
		/// <br/>
		/// Relocated From (OVERRIDDEN) BackgroundWorker.ReportProgress for overwrite protection.
		/// </summary>
		/// <param name="progressPercentage">A percentage representing the completion of work done</param>
		/// <param name="userState">The arguments for ProgressChanged, a caller that wants extensive timing information needs to pass in a HiResEventArgs instance</param>
		public void ReportProgress(int progressPercentage, Object userState)
		{
			// Locks the worker instance, so calls to ReportProgress are serialised.
			lock (this)
			{
				ProgressChangedEventArgs	e	= ProcessProgressChangedEventArgs(new ProgressChangedEventArgs(progressPercentage, userState));
				Object				userData	= e.UserState;

				// The baseline is the last post time, so a report is due once a full ReportRate
				// has passed since that post.
				pauseReport	= lastReport;

				TimeSpan	rate	= lastHiResEventArgs.ReportRate;

				do
				{
					// "now" is hi-res elapsed time from the state, not wall-clock time.
					TimeSpan	now	= lastHiResEventArgs.TotalTimeSpan;

					// A report is posted on the first call, or when the rate has elapsed, and only
					// if reporting is on and the final report has not yet gone out.
					if ((firstProgress || pauseReport <= now.Subtract(lastHiResEventArgs.ReportRate)) && reportsProgress && !lastProgress)
					{
						// we know that the first "rate" is certainly overdue since we don't know how long the first event takes
						lastReport	= now;
						// The next due time moves to now plus the larger of the two rates, minus
						// one rate. For example, a 1 s ReportRate with a 1 s PauseReportRate makes
						// the next pause report due 1 s later, and a 0.2 s rate with a 1 s pause
						// rate makes it due 0.8 s later.
						pauseReport	= now.Subtract(rate) + ((rate >= pauseRate) ? rate : pauseRate);

						if (firstProgress)	lastHiResEventArgs.InitHiResTimer();

						base.ReportProgress(progressPercentage, userData);
						hasReportedProgress	= true;
						// While paused, later posts carry a fresh copy flagged WillPause, so the
						// UI can tell pause reports from normal ones.
						if (CanContinuePaused)
						{
							lastHiResEventArgs.WillPause	= CanContinuePaused;

							lastHiResEventArgs.lastEvent	= (lastHiResEventArgs.IsPaused ? WorkerEvent.WillPause : WorkerEvent.ProgressChanged);
							userData			= HiResEventArgs.CopyOfHiResEventArgs(lastHiResEventArgs);
						}

						firstProgress	= false;
						// Always false unless cancellation support is enabled, because Stop does
						// not set CancellationPending.
						lastProgress	= (CancellationPending && WorkerSupportsCancellation);
					}

					// Without a pause the loop runs once. With a pause it sleeps in 250 ms steps
					// until Resume or Stop.
					if (!CanContinuePaused)	break;
					Thread.Sleep(250);

				} while (CanContinue);

				// Cleared on exit so the next cycle starts unpaused, whether the loop ended by
				// Resume or by Stop.
				lastHiResEventArgs.WillPause	= false;
			}
		}

		/// <summary>
		/// This is an internal function that manages ReportProgress eventargs FROM DoWorkFunction<br/>
		/// If the function call is made with a HiResEventArgs instance, then we copy the previously known information with the new information<br/>
		/// Then we stick in the HiResEventArgs instance for the ProgressChanged function per-cycle argument anyway.
		/// </summary>
		/// <param name="e">The ProgressChanged event arguments FROM DoWorkFunction which can be either DEFAULT or HiResEventArgs instance</param>
		/// <returns>New/modified progressChangedEventArgs that is either DEFAULT or HiResEventArgs instance</returns>
		private ProgressChangedEventArgs ProcessProgressChangedEventArgs(ProgressChangedEventArgs e)
		{
			int	progressPercentage	= e.ProgressPercentage;
			Object	userState		= e.UserState;

			if (e.UserState != null && (e.UserState.GetType() == typeof(HiResEventArgs)))
			{
				lastHiResEventArgs.CopySubHiResEventArgs(e.UserState as HiResEventArgs);

				lastHiResEventArgs.lastEvent	= (firstProgress ? WorkerEvent.FirstProgress : WorkerEvent.ProgressChanged);
				// Resume has already cleared the request, but the copy DoWork sent still says
				// WillPause. It is reset here so the posted state shows the cycle leaving the
				// pause.
				if (!pauseRequested)	lastHiResEventArgs.WillPause	= false; // cheat - due to synchronous execution, it doesn't know you know you are coming out

				// Listeners receive a snapshot of the merged state, not the caller's object.
				userState	= HiResEventArgs.CopyOfHiResEventArgs(lastHiResEventArgs);
			}
			else
			{
				lastHiResEventArgs.CopyProgressEventArgs(e, firstProgress);
			}

			return new ProgressChangedEventArgs(progressPercentage, userState);
		}

		/// <summary>
		/// Determines if worker supports canceling via CancelAsync.
		/// </summary>
		public bool WorkerSupportsCancellation
		{
			get
			{
				return supportsCancellation;
			}
			set
			{
				supportsCancellation	= value;
			}
		}

		/// <summary>
		/// Calls Stop if WorkerSupportsCancellation
		/// </summary>
		public void CancelAsync()
		{
			// Without cancellation support enabled, CancelAsync does nothing.
			if (supportsCancellation)	Stop();
		}

		/// <summary>
		/// The RunWorkerCompletedEventHandler<br/>
		/// <br/>
		/// Handlers can only be installed through the constructors.
		/// </summary>
		public event	RunWorkerCompletedEventHandler	RunWorkerCompleted
		{
			add
			{
				if (doneInit)	throw new InvalidOperationException("This event cannot be added directly");
				base.RunWorkerCompleted	+= value;
			}
			remove
			{
				base.RunWorkerCompleted	-= value;
			}
		}

		/// <summary>
		/// This function is hidden from BackgroundWorker and manages RunWorkerCompleted eventargs KNOWN as HiResEventArgs instances<br/>
		/// If the function call is made with a HiResEventArgs instance, then we merge the previously known information with the new information<br/>
		/// Then we stick in the HiResEventArgs instance for the RunWorkerCompleted function per-cycle argument anyway.<br/>
		/// <br/>
		/// Relocated From (OVERRIDDEN) BackgroundWorker.OnRunWorkerCompleted for overwrite protection.
		/// </summary>
		/// <param name="e">The completion event arguments FROM DoWorkFunction</param>
		protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
		{
			// Processing happens before the base raises the event, so handlers already see the
			// merged result with its final lastEvent.
			RunWorkerCompletedEventArgs	e1	= ProcessRunWorkerCompletedEventArgs(e);
			base.OnRunWorkerCompleted(e1);
			// Reset after the handlers run, so they still see StopRequested. A completed worker
			// then reports CanContinue as true again.
			stopRequested	= false;
			isCompleted	= true;
		}

		/// <summary>
		/// This is an internal function that manages RunWorkerCompleted eventargs FROM DoWorkFunction<br/>
		/// If the function call is made with a HiResEventArgs instance, then we copy the previously known information with the new information<br/>
		/// Then we stick in the HiResEventArgs instance for the RunWorkerCompleted function per-cycle argument anyway.
		/// </summary>
		/// <param name="e">The RunWorkerCompleted event arguments FROM DoWorkFunction which can be either DEFAULT or HiResEventArgs instance</param>
		/// <returns>New/modified runWorkerCompletedEventArgs that is either DEFAULT or HiResEventArgs instance</returns>
		private RunWorkerCompletedEventArgs ProcessRunWorkerCompletedEventArgs(RunWorkerCompletedEventArgs e)
		{
			RunWorkerCompletedEventArgs	e1	= e;

			if (e.Result != null && (e.Result.GetType() == typeof(HiResEventArgs)))
			{
				lastHiResEventArgs.CopySubHiResEventArgs(e.Result as HiResEventArgs);

				lastHiResEventArgs.Cancelled	= lastHiResEventArgs.Cancel;
				// A cancelled result counts as a stop, so handlers read StopRequested as true.
				if (!stopRequested)		stopRequested	= lastHiResEventArgs.Cancelled; // cheat

				// Precedence is cancel, then error, then normal completion. An error in a
				// cancelled run is labelled Cancelled.
				if (lastHiResEventArgs.Cancel || lastHiResEventArgs.Cancelled)		lastHiResEventArgs.lastEvent	= WorkerEvent.Cancelled;
				else if (lastHiResEventArgs.Error != null)				lastHiResEventArgs.lastEvent	= WorkerEvent.Error;
				else									lastHiResEventArgs.lastEvent	= WorkerEvent.RunWorkerCompleted;

				lastHiResEventArgs.EndTime	= DateTime.Now;

				// Error and Cancelled are not passed to the base args, so reading Result never
				// throws a wrapped exception. The error travels only inside HiResEventArgs.
				e1	= new RunWorkerCompletedEventArgs(lastHiResEventArgs, null, false);
			}
			else
			{
				lastHiResEventArgs.CopyCompletedEventArgs(e);
			}

			return e1;
		}

		/// <summary>
		/// Direct export of function design<br/>
		/// Begin the background work with all the needed initial invocation preparation and invocation code in one shot
		/// </summary>
		/// <returns>Whether the work can continue</returns>
		public bool Start(Object argument)
		{
			if (CanStart)	RunWorkerAsync(argument);
			else if (pauseRequested)	pauseRequested	= false;

			return CanContinue;
		}

		/// <summary>
		/// Direct export of function design<br/>
		/// Signal the background work to stop
		/// </summary>
		public void Stop()
		{
			// Sets a flag that DoWork must poll. It does not interrupt the work thread.
			stopRequested	= true;
			if (base.WorkerSupportsCancellation) base.CancelAsync();
		}

		/// <summary>
		/// Direct export of function design<br/>
		/// Signal the background work to pause
		/// </summary>
		public void Pause()
		{
			pauseRequested	= true;
		}

		/// <summary>
		/// Direct export of function design<br/>
		/// Signal the background work to resume
		/// </summary>
		public void Resume()
		{
			pauseRequested	= false;
		}

		/// <summary>
		/// Switch to disable posting reports
		/// </summary>
		/// <returns>The current Reporting value</returns>
		public bool ToggleReporting()
		{
			if (haveProgressEventHandler)	reportsProgress	= !reportsProgress;

			return reportsProgress;
		}

		/// <summary>
		/// Returns the name of the worker
		/// </summary>
		public string Name
		{
			get
			{
				return lastHiResEventArgs.Name;
			}
			set
			{
				lastHiResEventArgs.Name	= value;
			}
		}

		/// <summary>
		/// The timespan to sleep between subsequent pause checks for reporting purposes (not pause release)
		/// </summary>
		public TimeSpan	PauseReportRate
		{
			get
			{
				return pauseRate;
			}
			set
			{
				pauseRate	= value;
			}
		}

		/// <summary>
		/// Interface proof-of-concept<br/>
		/// Works well for short strings<br/>
		/// This needs some flexibility and reciprocity with other methods
		/// </summary>
		public string StatusMultiline
		{
			get
			{
				bool		multiline	= true;
				string		Status		= "";

				Status	= Status + "Progress Handler Installed\t[" + haveProgressEventHandler.ToString() +
								(multiline ? "]\r\n" : "] ");
				Status	= Status + "Completed Handler Installed\t[" + haveCompletedEventHandler.ToString() +
								(multiline ? "]\r\n\r\n" : "] ");

				Status	= Status + "Worker Reports Progress\t[" + WorkerReportsProgress.ToString() +
					(multiline ? "]\r\n" : "] ");
				Status	= Status + "Worker Supports Cancellation\t[" + WorkerSupportsCancellation.ToString() +
					(multiline ? "]\r\n\r\n" : "] ");

				Status	= Status + HiResEventArgs.StandardArgValues(lastHiResEventArgs, (lastHiResEventArgs.lastEvent == WorkerEvent.ProgressChanged), multiline);

				return Status;
			}
		}

		/// <summary>
		/// Interface proof-of-concept<br/>
		/// Works well for short strings<br/>
		/// Calls HiResEventArgs.CycleStatus(true)
		/// </summary>
		public string	StatusLong
		{
			get
			{
				return lastHiResEventArgs.CycleStatus(true);
			}
		}

		/// <summary>
		/// Interface proof-of-concept<br/>
		/// Works well for short strings<br/>
		/// Calls HiResEventArgs.CycleStatus(false)
		/// </summary>
		public string	StatusMedium
		{
			get
			{
				return lastHiResEventArgs.CycleStatus(false);
			}
		}

		/// <summary>
		/// Interface proof-of-concept<br/>
		/// Works well for short strings<br/>
		/// Calls HiResEventArgs.CycleStatus()
		/// </summary>
		public string	StatusShort
		{
			get
			{
				return lastHiResEventArgs.CycleStatus();
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.StartCycle should be essentially always true
		/// </summary>
		public long	StatusStartCycle
		{
			get
			{
				return lastHiResEventArgs.StartCycle;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.CycleCount incremental cycle index
		/// </summary>
		public long	StatusCycleCount
		{
			get
			{
				return lastHiResEventArgs.CycleCount;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.TotalCount expected task duration
		/// </summary>
		public long	StatusTotalCount
		{
			get
			{
				return lastHiResEventArgs.TotalCount;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.Percentage pre-calculated thanks to TotalCount
		/// </summary>
		public long	StatusPercent
		{
			get
			{
				return lastHiResEventArgs.Percentage;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.AvgTime pause-adjusted hires avg cycle time
		/// </summary>
		public TimeSpan	CycleAvgTimeSpan
		{
			get
			{
				return lastHiResEventArgs.CycleAvgTimeSpan;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.LastTime pause-adjusted stopwatch for the current cycle
		/// </summary>
		public TimeSpan	CycleLastTimeSpan
		{
			get
			{
				return lastHiResEventArgs.CycleLastTimeSpan;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.TotalTime pause-adjusted hires total time
		/// </summary>
		public TimeSpan	RunningTimeSpan
		{
			get
			{
				return lastHiResEventArgs.RunningTimeSpan;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.RemainingTime pause-adjusted hires estimate of time remaining based on TotalCount and CycleCount
		/// </summary>
		public TimeSpan	RemainingTimeSpan
		{
			get
			{
				return lastHiResEventArgs.RemainingTimeSpan;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.TotalTime pause-adjusted hires total cycle time
		/// </summary>
		public TimeSpan	TotalTimeSpan
		{
			get
			{
				return lastHiResEventArgs.TotalTimeSpan;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.LifeTime NOT pause-adjusted hires lifetime estimate
		/// </summary>
		public TimeSpan	LifeTimeSpan
		{
			get
			{
				return lastHiResEventArgs.LifeTimeSpan;
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a start option for this object<br/>
		/// This is a low-complexitity prerequisite for IsRunning
		/// </summary>
		public bool		CanStart
		{
			// A run may start only when idle, not stopped, and the last event is unset or at or
			// beyond RunWorkerCompleted, relying on the WorkerEvent ordering.
			get
			{
				return (!IsBusy && CanContinue &&
					((lastHiResEventArgs.lastEvent == WorkerEvent.Undefined) || (lastHiResEventArgs.lastEvent >= WorkerEvent.RunWorkerCompleted)));
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a continue/pause/stop option for this object<br/>
		/// This is a low-complexitity prerequisite for IsRunning
		/// </summary>
		public bool		CanContinue
		{
			get
			{
				// A requested Stop blocks CanContinue until a completion clears it.
				return ((!CancellationPending || !WorkerSupportsCancellation) && !stopRequested);
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a "currently in a pause wait" state for this object<br/>
		/// This is a low-complexitity prerequisite for IsPaused/WillPause/IsPauseRequested
		/// </summary>
		public bool		CanContinuePaused
		{
			get
			{
				return (CanContinue && pauseRequested);
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a running work thread for this object
		/// </summary>
		public bool		IsRunning
		{
			get
			{
				return (IsBusy && !isCompleted);
			}
		}

		/// <summary>
		/// Access to a boolean value implicating that DoWork has posted a RunWorkerCompleted event
		/// </summary>
		public bool		IsCompleted
		{
			get
			{
				// Becomes false while a Stop or a pause is pending, even after the run has
				// finished.
				return (CanContinue && !pauseRequested && isCompleted);
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a state in which progress is being reported but the actual DoWork cycle has been
		/// unpaused (HiResEventArgs.WasPaused but not HiResEventArgs.IsPaused)
		/// </summary>
		public bool		IsPaused
		{
			get
			{
				return lastHiResEventArgs.IsPaused;
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a state in which a worker wants to pause, sleep/wait for a thread resume
		/// </summary>
		public bool		PauseRequested
		{
			get
			{
				return pauseRequested;
			}
		}

		/// <summary>
		/// Access to a boolean value implicating a state in which a worker wants to break, but can choose to sleep/wait for a thread resume
		/// </summary>
		public bool		StopRequested
		{
			get
			{
				return ((CancellationPending && WorkerSupportsCancellation) || stopRequested);
			}
		}

		/// <summary>
		/// Access to a boolean value implicating that a ReportProgress event has been fully/partially initiated/processed
		/// </summary>
		public bool		HasReportedProgress
		{
			get
			{
				return hasReportedProgress;
			}
		}

		/// <summary>
		/// Access to an enumerated type that indicates the last executed event
		/// </summary>
		public WorkerEvent	LastEvent
		{
			get
			{
				return lastHiResEventArgs.lastEvent;
			}
		}

		/// <summary>
		/// The internally used status/progress reporter
		/// </summary>
		public HiResEventArgs	WorkerEventArgs
		{
			get
			{
				// Returns a copy, so callers cannot alter the internal state.
				return HiResEventArgs.CopyOfHiResEventArgs(lastHiResEventArgs);
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.RealUserState any new per-cycle userState variables
		/// </summary>
		public object	RealUserState
		{
			get
			{
				return lastHiResEventArgs.RealUserState;
			}
		}

		/// <summary>
		/// Access to HiResEventArgs.RealResult any new per-cycle result variables
		/// </summary>
		public object	RealResult
		{
			get
			{
				return lastHiResEventArgs.RealResult;
			}
		}
	}
}
