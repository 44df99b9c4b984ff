/*
 * Tests run the example window and check both its menu and the lines it prints through Debug. The
 * constructor queues a window onto the shared UI thread and blocks until it is shown, and Dispose
 * closes it and waits for Application.Run to return. Clicks are posted with BeginInvoke and do not
 * wait, so tests poll the captured lines with WaitFor. They pass the index of an earlier line as
 * skip, so that a later line is not confused with an earlier one of the same text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using JalteNor;
using Xunit;

namespace JalteNor.Tests
{
	/// <summary>
	/// The example window as the program runs it, in Application.Run on the UI thread these tests
	/// share, driven through its menu items. Its Debug.Print lines are read through a trace listener.
	/// The tests of this class run one at a time, and no other test makes controls.
	/// </summary>
	public class HiResExamplesTests : IDisposable
	{
		/// <summary>
		/// Only WriteLine messages are kept. The lock is needed because the test thread copies the
		/// list while other threads may add to it.
		/// </summary>
		class PrintedLines : TraceListener
		{
			public	readonly List<string>	All	= new List<string>();
			public override void Write(string message)	{ }
			public override void WriteLine(string message)	{ lock (All) All.Add(message); }
		}

		/// <summary>
		/// Mono's Windows Forms posts the worker's events to the first thread that ran a window, so
		/// every window of these tests runs on that one thread, one after the other.
		/// </summary>
		static readonly BlockingCollection<Action>	windows	= StartUiThread();

		static BlockingCollection<Action> StartUiThread()
		{
			BlockingCollection<Action>	queue	= new BlockingCollection<Action>();
			// The thread runs each queued action to its end before taking the next, so one
			// window's Application.Run must return before the next window starts. As a background
			// thread, it does not keep the test process alive.
			Thread				ui	= new Thread(() => { foreach (Action run in queue.GetConsumingEnumerable()) run(); });

			// Windows Forms expects a single-threaded apartment on the thread that runs its
			// windows.
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground	= true;
			ui.Start();
			return queue;
		}

		readonly PrintedLines		lines	= new PrintedLines();
		/// <summary>
		/// Set when Application.Run returns, that is, once the window has closed. Dispose and the
		/// closing test wait on it.
		/// </summary>
		readonly ManualResetEvent	ended	= new ManualResetEvent(false);
		HiResExamples			form;

		public HiResExamplesTests()
		{
			ManualResetEvent	shown	= new ManualResetEvent(false);

			// The listener is added before the window is queued, so lines printed while it starts
			// are caught too.
			Debug.Listeners.Add(lines);
			windows.Add(() =>
			{
				// form is assigned on the UI thread. Waiting on shown below makes sure it is set
				// before any test uses it.
				form		= new HiResExamples();
				form.Shown	+= (s, e) => shown.Set();
				Application.Run(form);
				ended.Set();
			});
			Assert.True(shown.WaitOne(20000), "the window did not open");
		}

		public void Dispose()
		{
			// Posting Close is skipped when Run has already returned, as after the closing test.
			if (!ended.WaitOne(0))	form.BeginInvoke(new MethodInvoker(form.Close));
			ended.WaitOne(20000);
			// Removing the listener keeps one test's lines out of the next test's list.
			Debug.Listeners.Remove(lines);
		}

		void Click(string command)
		{
			form.BeginInvoke(new MethodInvoker(() => form.MainMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == command).PerformClick()));
		}

		List<string> Printed()
		{
			lock (lines.All)	return new List<string>(lines.All);
		}

		/// <summary>
		/// Waits for a printed line that starts with the text, after the first skip lines; returns its index.
		/// </summary>
		int WaitFor(string start, int skip = 0)
		{
			// 200 tries of 50 ms allow about ten seconds.
			for (int i = 0; i < 200; i++)
			{
				List<string>	printed	= Printed();
				// When skip is larger than the count, FindIndex would throw, so the line counts as
				// not found yet. For example, skip 5 with 3 printed lines gives -1 and polling
				// goes on.
				int		found	= skip <= printed.Count ? printed.FindIndex(skip, line => line.StartsWith(start)) : -1;
				if (found >= 0)	return found;
				Thread.Sleep(50);
			}
			Assert.Fail("no line printed that starts with: " + start);
			return -1;
		}

		int ProgressLines()
		{
			return Printed().Count(line => line.StartsWith("Progress Event "));
		}

		[Fact]
		public void Window_ShowsTheCommands()
		{
			string[]	commands	= (string[]) form.Invoke(new Func<string[]>(() =>
				form.MainMenuStrip.Items.Cast<ToolStripItem>().Where(item => item.Visible).Select(item => item.Text).ToArray()));

			Assert.Equal(new[] { "Start", "Pause", "Resume", "Stop", "Reporting On", "Reporting Off", "Toggle Reporting",
				"Status Short", "Status Medium", "Status Long", "Status Multiline" }, commands);
		}

		[Fact]
		public void Start_PrintsProgressAboutOnceASecond()
		{
			Click("Start");
			int	first	= WaitFor("Progress Event FirstProgress: Starting at item 1 of 1000");
			WaitFor("Progress Event ProgressChanged: Processed ", first);
			int	count	= ProgressLines();
			Thread.Sleep(3000);
			// At about one line a second, three seconds should add three lines. The range 2 to 4
			// allows for timing.
			Assert.InRange(ProgressLines() - count, 2, 4);
			Assert.Matches(@"^Progress Event ProgressChanged: Processed \d+ of 1000 \(\d+%\)  Run Time: ", Printed().Last());
		}

		[Fact]
		public void PauseThenResumeOrStart_GoesOn()
		{
			Click("Start");
			WaitFor("Progress Event FirstProgress: ");

			Click("Pause");
			int	paused	= WaitFor("Progress Event WillPause: Paused at ");
			string	line	= Printed()[paused];
			Assert.Matches(@"^Progress Event WillPause: Paused at \d+ of 1000 ", line);
			// Re-posted while paused, at the same count.
			paused	= WaitFor("Progress Event WillPause: ", paused + 1);
			// The text before '(' holds the count, so this checks that the count has not moved
			// while paused.
			Assert.StartsWith(line.Substring(0, line.IndexOf('(')), Printed()[paused]);

			Click("Resume");
			paused	= WaitFor("Progress Event ProgressChanged: Processed ", paused + 1);

			Click("Pause");
			paused	= WaitFor("Progress Event WillPause: Paused at ", paused + 1);
			// Start while paused must also resume the run.
			Click("Start");
			WaitFor("Progress Event ProgressChanged: Processed ", paused + 1);
		}

		[Fact]
		public void Stop_CompletesCancelledAndStartBeginsANewRun()
		{
			Click("Start");
			WaitFor("Progress Event ProgressChanged: ");

			Click("Stop");
			// The completion text spans two lines within one WriteLine message.
			int	stopped	= WaitFor("Completion Event Cancelled:\r\nStopped at ");
			Assert.Matches(@"^Completion Event Cancelled:\r\nStopped at \d+ of 1000 ", Printed()[stopped]);

			Click("Start");
			WaitFor("Progress Event FirstProgress: Starting at item 1 of 1000", stopped);
		}

		[Fact]
		public void Reporting_OffOnAndToggle()
		{
			Click("Start");
			WaitFor("Progress Event ProgressChanged: ");

			foreach (string[] offOn in new[] { new[] { "Reporting Off", "Reporting On" }, new[] { "Toggle Reporting", "Toggle Reporting" } })
			{
				Click(offOn[0]);
				// The pause lets the switch take effect before the count is taken.
				Thread.Sleep(300);
				int	count	= ProgressLines();
				Thread.Sleep(2500);
				Assert.Equal(count, ProgressLines());

				Click(offOn[1]);
				// Skipping all lines printed so far means only a line printed after reporting is
				// back on will match.
				WaitFor("Progress Event ProgressChanged: ", Printed().Count);
			}
		}

		[Fact]
		public void Status_OpensAMessageBoxWithTheWorkersText()
		{
			Click("Start");
			WaitFor("Progress Event ProgressChanged: ");
			Click("Pause");
			WaitFor("Progress Event WillPause: ");

			Assert.Matches(@"^Paused at \d+ \(\d+%\)  $", StatusBox("Status Short"));
			Assert.Matches(@"^Paused at \d+ \(\d+%\)  Run Time: .*Total Time: ", StatusBox("Status Medium"));
			Assert.Matches(@"^Paused at \d+ of 1000 \(\d+%\)  Run Time: .*Avg Cycle: ", StatusBox("Status Long"));
			Assert.StartsWith("Progress Handler Installed\t[True]\r\n", StatusBox("Status Multiline"));
		}

		/// <summary>
		/// Clicks a Status item, then reads and closes the message box that it opens. Mono's message
		/// box keeps its text in the field msgbox_text.
		/// </summary>
		string StatusBox(string command)
		{
			Click(command);
			for (int i = 0; i < 200; i++)
			{
				string	text	= (string) form.Invoke(new Func<string>(() =>
				{
					// Any open form other than the window is taken as the message box.
					Form	box	= Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
					if (box == null)	return null;
					// Closing the box lets the Status click's handler return on the UI thread.
					box.Close();
					return (string) box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
				}));
				if (text != null)	return text;
				Thread.Sleep(50);
			}
			Assert.Fail(command + " opened no message box");
			return null;
		}

		[Fact]
		public void Closing_StopsTheWorkerAndEndsTheProgram()
		{
			Click("Start");
			WaitFor("Progress Event ProgressChanged: ");

			form.BeginInvoke(new MethodInvoker(form.Close));
			Assert.True(ended.WaitOne(10000), "the program did not end");
			int	count	= ProgressLines();
			Thread.Sleep(1500);
			// Once the program has ended, no progress line may arrive during the next 1.5 seconds.
			Assert.Equal(count, ProgressLines());
		}

		[Fact]
		public void CommandBeforeStart_IsNotAvailable()
		{
			Click("Pause");
			// Pause before any Start must print a line saying that it is not available.
			WaitFor("Not Available");
		}
	}
}
