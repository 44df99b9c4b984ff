/*
 * Tests HiResBackgroundWorker through WorkerRun, a harness whose DoWork runs on the worker thread.
 * Each cycle of DoWork sleeps CycleMs, runs OnCycle and reports a copy of its args, until the
 * worker or the args stop it. The handlers add each progress copy to a locked list and store the
 * completion result, then set a ManualResetEvent that WaitCompleted waits on. Total is read by
 * Start and ReportRate by DoWork, so tests set them before calling Start. Tests then poll with
 * WaitFor and assert the events, status texts, pause and stop, cancellation, errors and restart
 * rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using JalteNor;
using Xunit;

namespace JalteNor.Tests
{
	/// <summary>
	/// A worker whose DoWork counts cycles as the example program's does, recording what its
	/// handlers receive.
	/// </summary>
	class WorkerRun
	{
		/// <summary>
		/// Handlers are passed only through the constructor; the last test shows that adding them
		/// afterwards throws.
		/// </summary>
		public	readonly HiResBackgroundWorker	Worker;
		/// <summary>
		/// The progress handler adds to this list on another thread while the test reads it, so
		/// every access takes a lock on the list.
		/// </summary>
		public	readonly List<HiResEventArgs>	Progress	= new List<HiResEventArgs>();
		/// <summary>
		/// Start resets this event, so a second run on the same worker waits for its own completion
		/// and not the first one's.
		/// </summary>
		public	readonly ManualResetEvent	Completed	= new ManualResetEvent(false);
		/// <summary>
		/// OnCompleted assigns this before it sets Completed, so it can be read once WaitCompleted
		/// returns.
		/// </summary>
		public	HiResEventArgs			Result;
		public	int				DoWorkThread;
		/// <summary>
		/// With the defaults, 40 items of at least 5 ms each take about 200 ms, which gives roughly
		/// two reports at 100 ms.
		/// </summary>
		public	long				Total		= 40;
		public	int				CycleMs		= 5;
		public	TimeSpan			ReportRate	= TimeSpan.FromMilliseconds(100);
		public	Action<HiResBackgroundWorker, HiResEventArgs>	OnCycle	= (worker, args) => { };

		public WorkerRun(bool withProgressHandler)
		{
			// Passing null for the progress handler leaves reporting off, and the worker then
			// ignores attempts to turn it on.
			Worker	= withProgressHandler
				? new HiResBackgroundWorker("test", true, DoWork, OnProgress, OnCompleted)
				: new HiResBackgroundWorker("test", true, DoWork, null, OnCompleted);
		}

		public void Start()
		{
			Completed.Reset();
			// The boxed 7 comes back as Argument in the merged result and in the multiline status.
			Assert.True(Worker.Start(new HiResEventArgs((object)7, Total)));
		}

		public HiResEventArgs WaitCompleted()
		{
			Assert.True(Completed.WaitOne(20000), "no completion");
			// After the signal, IsBusy is given up to 100 polls of 20 ms (2 s) to clear, so
			// restarts and IsRunning checks see an idle worker.
			for (int i = 0; i < 100 && Worker.IsBusy; i++)	Thread.Sleep(20);
			return Result;
		}

		public List<HiResEventArgs> ProgressSoFar()
		{
			// Returns a snapshot, so assertions never enumerate the list while the handler is
			// adding to it.
			lock (Progress)	return new List<HiResEventArgs>(Progress);
		}

		public void WaitFor(Func<bool> condition)
		{
			// Polls for up to 500 × 20 ms (10 s), then checks the condition once more so a timeout
			// fails with a message.
			for (int i = 0; i < 500 && !condition(); i++)	Thread.Sleep(20);
			Assert.True(condition(), "timed out");
		}

		void DoWork(object sender, EventArgs e)
		{
			HiResBackgroundWorker	worker	= (HiResBackgroundWorker) sender;
			HiResEventArgs		args	= (HiResEventArgs) ((DoWorkEventArgs)e).Argument;

			// Recorded so that a test can prove DoWork ran off the test thread.
			DoWorkThread	= Thread.CurrentThread.ManagedThreadId;
			args.ReportRate	= ReportRate;
			try
			{
				// The first report comes before any cycle, so the first test expects FirstProgress
				// and the text "Starting at item 1 of 60".
				worker.ReportProgress(args.Percentage, HiResEventArgs.CopyOfHiResEventArgs(args));
				// The loop ends when the worker is stopped or cancelled, or when the args have
				// counted up to Total.
				while (worker.CanContinue && args.CanContinue)
				{
					Thread.Sleep(CycleMs);
					OnCycle(worker, args);
					// The report carries the pause state, which lets the pause test count
					// WillPause reports and check its "Paused at" text.
					args.WillPause	= worker.CanContinuePaused;
					// IncrementCycle returns the percentage. Each report is a copy, so later
					// cycles cannot change what the handler already stored.
					worker.ReportProgress(args.IncrementCycle(), HiResEventArgs.CopyOfHiResEventArgs(args));
				}
			}
			catch (Exception eg)
			{
				// An exception from OnCycle is kept in the args and not rethrown, so completion
				// still receives the merged args with an Error state.
				args.Error	= eg;
			}
			finally
			{
				args.RealResult	= "done";
				// A stop sets Cancel even when an error was caught as well; the precedence test
				// expects Cancelled while the Error is kept.
				if (worker.StopRequested)	args.Cancel	= true;
				((DoWorkEventArgs)e).Result	= HiResEventArgs.CopyOfHiResEventArgs(args);
			}
		}

		void OnProgress(object sender, EventArgs e)
		{
			lock (Progress)	Progress.Add((HiResEventArgs) ((ProgressChangedEventArgs)e).UserState);
		}

		void OnCompleted(object sender, EventArgs e)
		{
			Result	= (HiResEventArgs) ((RunWorkerCompletedEventArgs)e).Result;
			Completed.Set();
		}
	}

	public class HiResBackgroundWorkerTests
	{
		[Fact]
		public void BackgroundRun_ReportsAtTheRateAndCompletesWithTheMergedArgs()
		{
			// 60 items of at least 5 ms each run for over 300 ms, so only a few reports fit within
			// the bound.
			WorkerRun	run	= new WorkerRun(true);
			run.Total	= 60;
			run.Start();
			HiResEventArgs	result	= run.WaitCompleted();

			Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, run.DoWorkThread);
			List<HiResEventArgs>	progress	= run.ProgressSoFar();
			Assert.Equal(WorkerEvent.FirstProgress, progress[0].LastEvent);
			Assert.StartsWith("Starting at item 1 of 60", progress[0].CycleStatus(true));
			// The first report, then one at most every 100 ms.
			Assert.InRange(progress.Count, 2, (int)(result.TotalTimeSpan.TotalMilliseconds / 100) + 2);
			Assert.Equal(WorkerEvent.ProgressChanged, progress[1].LastEvent);
			Assert.True(run.Worker.HasReportedProgress);

			Assert.Equal(WorkerEvent.RunWorkerCompleted, result.LastEvent);
			Assert.Equal(60, result.CycleCount);
			Assert.Equal("done", result.RealResult);
			// The constructor's argument survives into the completion result.
			Assert.Equal(7, result.Argument);
			Assert.False(run.Worker.IsRunning);
		}

		[Fact]
		public void PauseResumeStop()
		{
			WorkerRun	run	= new WorkerRun(true);
			run.Total			= 100000;
			// A zero rate reports every cycle, and PauseReportRate keeps WillPause reports coming
			// at 100 ms while the worker is paused, so two of them show that it has settled.
			run.ReportRate			= TimeSpan.Zero;
			run.Worker.PauseReportRate	= TimeSpan.FromMilliseconds(100);
			// OnCycle runs on the worker thread, so the pause is requested from inside the loop.
			run.OnCycle			= (worker, args) => { if (args.CycleCount == 5) worker.Pause(); };
			run.Start();

			run.WaitFor(() => run.ProgressSoFar().FindAll(p => p.LastEvent == WorkerEvent.WillPause).Count >= 2);
			// The paused cycle is read from the worker, not assumed from the value 5.
			long		pausedAt	= run.Worker.StatusCycleCount;
			// Every report of the paused cycle shows the pause, the one that entered it too.
			Assert.All(run.ProgressSoFar().FindAll(p => p.CycleCount == pausedAt), p => Assert.StartsWith("Paused at " + pausedAt + " of 100000", p.CycleStatus(true)));
			Assert.True(run.Worker.IsPaused);
			// An unchanged count after 300 ms shows the loop is held while paused.
			Thread.Sleep(300);
			Assert.Equal(pausedAt, run.Worker.StatusCycleCount);

			run.Worker.Resume();
			run.WaitFor(() => run.Worker.StatusCycleCount > pausedAt + 5);
			Assert.False(run.Worker.IsPaused);

			run.Worker.Stop();
			HiResEventArgs	result	= run.WaitCompleted();
			Assert.Equal(WorkerEvent.Cancelled, result.LastEvent);
			Assert.True(result.Cancelled);
			Assert.StartsWith("Stopped at " + result.CycleCount + " of 100000", result.CycleStatus(true));
		}

		[Fact]
		public void CancelAsync_StopsOnlyWithCancellationSupport()
		{
			WorkerRun	run	= new WorkerRun(true);
			run.Total	= 100000;
			run.Start();
			run.WaitFor(() => run.Worker.StatusCycleCount > 5);

			// Without WorkerSupportsCancellation the request is ignored, and 100 ms later the
			// worker is still running.
			run.Worker.CancelAsync();
			Thread.Sleep(100);
			Assert.True(run.Worker.IsBusy && run.Worker.CanContinue);

			run.Worker.WorkerSupportsCancellation	= true;
			run.Worker.CancelAsync();
			Assert.Equal(WorkerEvent.Cancelled, run.WaitCompleted().LastEvent);
		}

		[Fact]
		public void Error_EndsInErrorWithMessageAndSource()
		{
			WorkerRun	run	= new WorkerRun(true);
			run.OnCycle	= (worker, args) => { if (args.CycleCount == 3) throw new InvalidOperationException("boom"); };
			run.Start();
			HiResEventArgs	result	= run.WaitCompleted();

			Assert.Equal(WorkerEvent.Error, result.LastEvent);
			Assert.Equal(WorkerEvent.Error, run.Worker.LastEvent);
			Assert.Contains("Error: boom", run.Worker.StatusLong);
			Assert.Contains("From: ", run.Worker.StatusLong);
			// The error came while cycle 3 was in progress, so the resume point is item 4.
			Assert.Equal(4, result.ResumeCycle);
		}

		[Fact]
		public void Completion_CancelTakesPrecedenceOverError()
		{
			WorkerRun	run	= new WorkerRun(true);
			// Stop and the error happen in the same cycle, so both Cancel and Error end up set.
			run.OnCycle	= (worker, args) => { if (args.CycleCount == 3) { worker.Stop(); throw new InvalidOperationException("boom"); } };
			run.Start();

			Assert.Equal(WorkerEvent.Cancelled, run.WaitCompleted().LastEvent);
			Assert.NotNull(run.Result.Error);
		}

		[Fact]
		public void ReportingSwitch_TurnsPostingOffAndOn()
		{
			WorkerRun	run	= new WorkerRun(true);
			run.Total				= 100000;
			// Reporting is switched off before Start, so no reports arrive during the first 300
			// ms.
			run.Worker.WorkerReportsProgress	= false;
			run.Start();
			Thread.Sleep(300);
			Assert.Empty(run.ProgressSoFar());
			Assert.False(run.Worker.HasReportedProgress);

			// ToggleReporting returns the new state, here on.
			Assert.True(run.Worker.ToggleReporting());
			run.WaitFor(() => run.ProgressSoFar().Count > 0);
			Assert.True(run.Worker.HasReportedProgress);
			run.Worker.Stop();
			run.WaitCompleted();
		}

		[Fact]
		public void ReportingSwitch_StaysOffWithoutProgressHandler()
		{
			WorkerRun	run	= new WorkerRun(false);

			Assert.False(run.Worker.WorkerReportsProgress);
			// With no progress handler the setter has no effect and the toggle returns false.
			run.Worker.WorkerReportsProgress	= true;
			Assert.False(run.Worker.WorkerReportsProgress);
			Assert.False(run.Worker.ToggleReporting());

			run.Start();
			Assert.Equal(WorkerEvent.RunWorkerCompleted, run.WaitCompleted().LastEvent);
			Assert.False(run.Worker.HasReportedProgress);
		}

		[Theory]
		[InlineData("completed")]
		[InlineData("stopped")]
		[InlineData("failed")]
		public void StartRules_CanStartAgainOnceARunHasFinished(string end)
		{
			WorkerRun	run	= new WorkerRun(true);
			run.Total	= 100000;
			// Ten items finish by themselves, the stopped case is stopped, and the failed case
			// throws at cycle 3.
			if (end == "completed")	run.Total	= 10;
			if (end == "failed")	run.OnCycle	= (worker, args) => { if (args.CycleCount == 3) throw new InvalidOperationException("boom"); };

			Assert.True(run.Worker.CanStart);
			run.Start();
			Assert.False(run.Worker.CanStart);
			if (end == "stopped")	run.Worker.Stop();
			run.WaitCompleted();

			// CanStart is polled because it can lag behind the completion signal.
			run.WaitFor(() => run.Worker.CanStart);
			run.Start();
			Assert.True(run.Worker.IsRunning);
			run.Worker.Stop();
			run.WaitCompleted();
		}

		[Fact]
		public void StartRules_HandlersOnlyFromTheConstructors()
		{
			HiResBackgroundWorker	worker	= new WorkerRun(true).Worker;

			Assert.Throws<InvalidOperationException>(() => worker.DoWork += (s, e) => { });
			Assert.Throws<InvalidOperationException>(() => worker.ProgressChanged += (s, e) => { });
			Assert.Throws<InvalidOperationException>(() => worker.RunWorkerCompleted += (s, e) => { });
		}

		[Fact]
		public void WorkerStatus_TextsAndCopy()
		{
			WorkerRun	run	= new WorkerRun(true);
			run.Total	= 10;
			run.Start();
			run.WaitCompleted();
			HiResBackgroundWorker	worker	= run.Worker;

			// The short status ends in two spaces.
			Assert.Equal("Completed 10 (100%)  ", worker.StatusShort);
			Assert.StartsWith("Completed 10 (100%)  Run Time: ", worker.StatusMedium);
			Assert.Contains("  Total Time: ", worker.StatusMedium);
			Assert.Contains("  Avg Cycle: ", worker.StatusLong);

			string	multiline	= worker.StatusMultiline;
			// Each multiline entry is a tab-separated label with its value in brackets, and null
			// values appear as the text null.
			foreach (string line in new[] { "Progress Handler Installed\t[True]\r\n", "Completed Handler Installed\t[True]\r\n",
				"Worker Reports Progress\t[True]\r\n", "Worker Supports Cancellation\t[False]\r\n", "Last Event:\t[RunWorkerCompleted]\r\n",
				"DoWork Argument:\t[7]\r\n", "Argument Type:\t[System.Int32]\r\n", "Progress UserState:\t[null]\r\n", "Completion Result:\t[done]\r\n",
				"Completion Cancel:\t[False]\r\n", "Completion Error:\t[null]\r\n\r\nCompleted 10 (100%)\r\nRun Time: ", "\r\nAlive Time: " })
				Assert.Contains(line, multiline);

			// WorkerEventArgs is a copy: changing its event and count leaves the worker's
			// LastEvent and StatusCycleCount unchanged.
			HiResEventArgs	copy	= worker.WorkerEventArgs;
			Assert.Equal(10, copy.CycleCount);
			copy.LastEvent	= WorkerEvent.Error;
			copy.IncrementCycle();
			Assert.Equal(WorkerEvent.RunWorkerCompleted, worker.LastEvent);
			Assert.Equal(10, worker.StatusCycleCount);
		}
	}
}
