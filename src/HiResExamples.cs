using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;


namespace JalteNor
{
	/// <summary>
	/// Example form that drives one HiResBackgroundWorker from button-like senders, whose text
	/// chooses the action, and logs its events through Debug.Print.
	/// </summary>
	class HiResExamples : Form
	{
		private HiResBackgroundWorker	hiResWorker	= null;
		DataTable			toBeUpdated	= new DataTable();

		/// <summary>
		/// One menu item for each command that workerControl dispatches on, the item's text being
		/// the command.
		/// </summary>
		public HiResExamples()
		{
			MenuStrip	menu	= new MenuStrip();

			menu.LayoutStyle	= ToolStripLayoutStyle.Flow;
			foreach (string command in new string[] { "Start", "Pause", "Resume", "Stop", "Reporting On", "Reporting Off", "Toggle Reporting",
				"Status Short", "Status Medium", "Status Long", "Status Multiline" })
				menu.Items.Add(new ToolStripMenuItem(command, null, new EventHandler(workerControl)));

			this.Text		= Application.ProductName;
			this.MainMenuStrip	= menu;
			this.Controls.Add(menu);
		}

		/// <summary>
		/// Closing waits until the worker can no longer continue. Disposing while DoWork is still
		/// looping could leave completion or progress posts aimed at a closed form.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (hiResWorker != null)
			{
				// Reporting is turned off first, so no further ProgressChanged posts are queued
				// while the form is going away.
				hiResWorker.WorkerReportsProgress = false;
				hiResWorker.Stop();
				// DoEvents pumps queued progress and completion messages. Without it the UI thread
				// would sleep while the worker waits on posts it cannot deliver.
				Application.DoEvents();
				Thread.Sleep(250);

				// Stop is repeated on every pass because Start can clear a pending pause, and
				// CanContinue only turns false once stopRequested is set. Completion resets
				// stopRequested, so the loop can keep running after a finished run.
				do
				{
					hiResWorker.Stop();
					Application.DoEvents();
					Thread.Sleep(250);

				} while (hiResWorker.CanContinue);

				hiResWorker.Dispose();
			}

			base.OnFormClosing(e);
		}

		/// <summary>
		/// The sender's ToString text selects the command. "Start" on a paused worker falls through
		/// to Resume, because CanStart is false while a run is active.
		/// </summary>
		private void workerControl(object sender, EventArgs e)
		{
			if (sender.ToString() == "Start" && (hiResWorker == null || hiResWorker.CanStart))
			{
				// A finished worker is discarded rather than restarted, because its event handlers
				// can only be attached in the constructor.
				if (hiResWorker != null)		hiResWorker.Dispose();

				// A single handler serves DoWork, ProgressChanged and RunWorkerCompleted. It tells
				// them apart by the event-args type.
				hiResWorker			= new HiResBackgroundWorker(true, new EventHandler(HiResWorkerEventHandler));
				// While paused, progress is re-posted at most once per second, so the form still
				// sees activity.
				hiResWorker.PauseReportRate	= new TimeSpan(0, 0, 1);

				// The boxed 33 is read by the DoWork branch as the sleep in milliseconds for each
				// cycle.
				HiResEventArgs e1		= new HiResEventArgs(33);
				hiResWorker.Start(e1);
			}
			else if (hiResWorker == null)									Debug.Print("Not Available");
			else if (sender.ToString() == "Stop")								hiResWorker.Stop();
			else if (sender.ToString() == "Pause")								hiResWorker.Pause();
			else if (sender.ToString() == "Resume" || (sender.ToString() == "Start" && hiResWorker.IsPaused))	hiResWorker.Resume();
			else if (sender.ToString() == "Reporting On")							hiResWorker.WorkerReportsProgress = true;
			else if (sender.ToString() == "Reporting Off")							hiResWorker.WorkerReportsProgress = false;
			else if (sender.ToString() == "Toggle Reporting")						hiResWorker.ToggleReporting();
			else if (sender.ToString().StartsWith("Status"))
			{
				// Status texts are read on the UI thread from the worker's last merged
				// HiResEventArgs.
				if (sender.ToString() == "Status Short")							MessageBox.Show(this, hiResWorker.StatusShort,		Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				else if (sender.ToString() == "Status Medium")							MessageBox.Show(this, hiResWorker.StatusMedium,		Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				else if (sender.ToString() == "Status Long")							MessageBox.Show(this, hiResWorker.StatusLong,		Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				else												MessageBox.Show(this, hiResWorker.StatusMultiline,	Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
		}

		/// <summary>
		/// Dispatch uses the exact runtime type of e, so derived event-args types would match none
		/// of the branches.
		/// </summary>
		private void HiResWorkerEventHandler(object sender, EventArgs e)
		{
			HiResBackgroundWorker	worker	= sender as HiResBackgroundWorker;
			HiResEventArgs		hiResArgs;

			if (e.GetType() == typeof(DoWorkEventArgs))
			{
				// handle the DoWork event through this function

				hiResArgs = (HiResEventArgs) ((DoWorkEventArgs)e).Argument;

				try
				{
					try
					{
						int		interval	= 1000;
						// When parsing fails, TryParse sets interval to 0 and the 1000 default is
						// lost. A null argument gives "" and therefore 0, which makes the loop
						// spin without sleeping.
						Int32.TryParse((hiResArgs.Argument == null) ? "" : hiResArgs.Argument.ToString(), out interval);

						hiResArgs.RealUserState	= "UserState For First Progress"; // any new per-cycle userState variables
						hiResArgs.RealResult	= "Result For First Progress"; // any new per-cycle result variables
						hiResArgs.ReportRate	= new TimeSpan(0, 0, 1);

						// With no caller-supplied total, 1000 cycles is assumed, so a percentage
						// and a remaining-time estimate exist from the first report.
						long expectedTotal	= hiResArgs.IsUsingTotal ? hiResArgs.TotalCount : 1000;
						// A copy is passed so the UI thread never reads the instance this loop
						// keeps mutating.
						worker.ReportProgress(hiResArgs.InitTotalCount(expectedTotal), HiResEventArgs.CopyOfHiResEventArgs(hiResArgs));

						// Both checks are needed: the worker's flag reflects Stop and
						// cancellation, while the args flag reflects state carried inside
						// HiResEventArgs.
						while (worker.CanContinue && hiResArgs.CanContinue)
						{
							// this is the work cycle we want done, so do it here and report progress

							Thread.Sleep(interval);

							hiResArgs.RealUserState	= "UserState For Progress"; // any new per-cycle userState variables
							hiResArgs.RealResult	= "Result For Progress"; // any new per-cycle result variables

							// Assignment, not comparison. WillPause records whether this cycle's
							// report will block in ReportProgress until Resume or Stop.
							if ((hiResArgs.WillPause = worker.CanContinuePaused))
							{
								// 1. call a synchronous version of your progress notifier
							}

							// ReportProgress blocks here, sleeping in 250 ms steps for as long as
							// a pause is requested. The cycle therefore really does pause on this
							// line.
							worker.ReportProgress(hiResArgs.IncrementCycle(), HiResEventArgs.CopyOfHiResEventArgs(hiResArgs));

							if (hiResArgs.WasPaused)
							{
								// 2. call a synchronous version of your unpause notification
							}

							// After 100 cycles an estimated total is re-initialised from the same
							// base, refining the remaining-time figure.
							if (!hiResArgs.IsUsingTotal && expectedTotal > 0 && hiResArgs.CycleCount >= 100)	hiResArgs.InitTotalCount(expectedTotal); // re-estimate the expected task duration
						}
					}
					catch (Exception eg)
					{
						// The exception is stored in the args rather than rethrown, so the
						// completion handler receives it through the HiResEventArgs result.
						hiResArgs.Error	= eg;
					}
				}
				finally
				{
					hiResArgs.RealUserState	= "UserState For Completion"; // any new per-cycle userState variables
					hiResArgs.RealResult	= "Result For Completion"; // any new per-cycle result variables

					// Stop is mapped to Cancel because the base cancellation flag is never
					// enabled. The worker then turns Cancel into the Cancelled completion event.
					if (worker.StopRequested)	hiResArgs.Cancel = true;
					if (hiResArgs.Error == null)	hiResArgs.Error = null; // null any extraneous exceptions

					((DoWorkEventArgs)e).Result	= HiResEventArgs.CopyOfHiResEventArgs(hiResArgs);
				}
			}
			else if (e.GetType() == typeof(ProgressChangedEventArgs))
			{
				// handle the ProgressChanged event through this function
				// don't forget about the HiResBackgroundWorker.WorkerReportsProgress flag

				hiResArgs = (HiResEventArgs) ((ProgressChangedEventArgs)e).UserState;

				// UserState here is the copy made in ReportProgress, never the live args.
				Debug.Print("Progress Event " + hiResArgs.LastEvent.ToString() + ": " + hiResArgs.CycleStatus(true));
			}
			else if (e.GetType() == typeof(RunWorkerCompletedEventArgs))
			{
				// handle the RunWorkerCompleted event through this function
				hiResArgs = (HiResEventArgs) ((RunWorkerCompletedEventArgs)e).Result;

				Debug.Print("Completion Event " + hiResArgs.LastEvent.ToString() + ":\r\n" + hiResArgs.CycleStatus(true));

				// The error box appears only while reporting is on, so a closing form, which turns
				// reporting off, shows no dialog.
				if (hiResArgs.Error != null && worker.WorkerReportsProgress)
				{
					MessageBox.Show(	hiResArgs.CycleStatus(true), Application.ProductName,
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Starting with a DataTable argument and its row count as the expected total. Without a
		/// progress handler this worker never reports progress.
		/// </summary>
		private void MainControlProgram()
		{
			HiResBackgroundWorker	worker	= new HiResBackgroundWorker(new EventHandler(DoWorkFunction));
			HiResEventArgs		args	= new HiResEventArgs(toBeUpdated, toBeUpdated.Rows.Count);

			worker.Start(args);
			// IsCompleted refers to a previous run. Just after Start the new run is normally still
			// busy.
			if (worker.IsCompleted) return;

			if (worker.IsRunning)
			{
				// hide the start buttons and show the stop buttons
			}
		}

		// This event handler is where the actual work is done.
		private void DoWorkFunction(object sender, EventArgs e)
		{
			HiResBackgroundWorker	worker	= (HiResBackgroundWorker) sender;
			HiResEventArgs		internalArgs	= (HiResEventArgs) ((DoWorkEventArgs)e).Argument;
			// The table is null when the argument is not a DataTable.
			DataTable		table		= internalArgs.Argument as DataTable;

			try
			{
				// handle the DoWork event through this function

				while (worker.CanContinue && internalArgs.CanContinue)
				{
					// this is the work cycle we want done, so do it here and report progress

					if ((internalArgs.WillPause = worker.CanContinuePaused))
					{
						// 1. call a synchronous version of your progress notifier
					}

					worker.ReportProgress(internalArgs.IncrementCycle(), HiResEventArgs.CopyOfHiResEventArgs(internalArgs));

					if (internalArgs.WasPaused)
					{
						// 2. call a synchronous version of your unpause notification
					}
				}
			}
			catch (Exception eg)
			{
				internalArgs.Error	= eg;
			}
			finally
			{
				if (worker.StopRequested) internalArgs.Cancel = true;
				// Error is left untouched when it is already set. When it is null, it stays null.
				if (internalArgs.Error == null) internalArgs.Error = null;

				((DoWorkEventArgs)e).Result = HiResEventArgs.CopyOfHiResEventArgs(internalArgs);
			}
		}
	}
}
