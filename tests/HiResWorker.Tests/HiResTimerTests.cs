/*
 * Drives HiResTimer and HiResEventArgs directly on the test thread, with Thread.Sleep making each
 * cycle measurable. The tests check percentages and time estimates, the total count and resume
 * points, the short, medium, long and multiline status texts, which state's text wins, and
 * ElapsedTimeString in each unit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalteNor;
using Xunit;

namespace JalteNor.Tests
{
	public class HiResTimerTests
	{
		// An exception as DoWork catches it, with the method it came from.
		static Exception Thrown()
		{
			// A thrown exception carries a stack trace and source method, which a newly
			// constructed one lacks.
			try		{ throw new InvalidOperationException("boom"); }
			catch (Exception e)	{ return e; }
		}

		[Fact]
		public void CountedTiming_CountsToTheTotalAndGivesTimes()
		{
			// A total of 4 makes each increment worth 25%, which gives 25, 50, 75 and 100.
			HiResEventArgs	args		= new HiResEventArgs("run", null, 4);
			List<int>	percentages	= new List<int>();

			while (args.CanContinue)
			{
				Thread.Sleep(10);
				percentages.Add(args.IncrementCycle());
				// Two items done, two to go: the estimate is the running average times the items left.
				if (args.CycleCount == 2)	Assert.InRange(args.RemainingTimeSpan.Ticks, args.RunningTimeSpan.Ticks / 2, args.RunningTimeSpan.Ticks * 2);
			}

			Assert.Equal(new[] { 25, 50, 75, 100 }, percentages);
			Assert.Equal("Complete", args.RemainingTime);
			// Four sleeps of 10 ms give at least 40 ms; the lower bound of 35 leaves room for
			// timer slack.
			Assert.InRange(args.RunningTimeSpan.TotalMilliseconds, 35, 5000);
			Assert.InRange(args.CycleAvgTimeSpan.TotalMilliseconds, 9, 1000);
			Assert.InRange(args.CycleLastTimeSpan.TotalMilliseconds, 9, 1000);
			// The total is read once, before the lifetime: each later read counts on.
			TimeSpan	total	= args.TotalTimeSpan;
			Assert.True(total >= args.RunningTimeSpan && args.LifeTimeSpan >= total);
			Assert.EndsWith("ms", args.RunningTime);
			Assert.EndsWith("ms", args.CycleAvgTime);
		}

		[Fact]
		public void InitTotalCount_SetsTheTotalOnlyOnce()
		{
			HiResTimer	timer	= new HiResTimer();

			Assert.True(timer.CanContinue);
			Assert.Equal("Unknown", timer.RemainingTime);
			// The first call returns the old total of 0 and sets 10. After a cycle, a second call
			// returns 10 and does not change it.
			Assert.Equal(0, timer.InitTotalCount(10));
			timer.IncrementCycle();
			Assert.Equal(10, timer.InitTotalCount(20));
			Assert.Equal(10, timer.TotalCount);
		}

		[Fact]
		public void Resume_StartsAtTheResumeCycleAndTimesOnlyThisRun()
		{
			// The first argument is a resume point of 5 and the last a total of 10, so counting
			// starts at 5 and the next item is 6.
			HiResTimer	timer	= new HiResTimer(5, 0, 10);

			Assert.StartsWith("Resuming at item 6 of 10", timer.CycleStatus(true));
			Assert.Equal(5, timer.CycleCount);

			string		status	= "";
			for (int i = 0; i < 3; i++)
			{
				Thread.Sleep(20);
				timer.IncrementCycle();
				status	= timer.CycleStatus(true);
			}

			// Five counted before the run plus three during it makes 8 of 10, which is 80%.
			Assert.StartsWith("Processed 8 of 10 (80%)", status);
			// Three items were done in this run, so the average is about a third of the run time.
			Assert.InRange(timer.CycleAvgTimeSpan.Ticks * 3, timer.RunningTimeSpan.Ticks * 8 / 10, timer.RunningTimeSpan.Ticks * 3 / 2);
			// Two items are left, so the estimate falls between one and four averages.
			Assert.InRange(timer.RemainingTimeSpan.Ticks, timer.CycleAvgTimeSpan.Ticks, timer.CycleAvgTimeSpan.Ticks * 4);

			// A resume point past the end is no resume.
			Assert.StartsWith("Starting at item 1", new HiResTimer(12, 0, 10).CycleStatus(true));
		}

		[Fact]
		public void ResumeCycle_FollowsStopErrorAndEnd()
		{
			HiResTimer	timer	= new HiResTimer(10);
			for (int i = 0; i < 3; i++)	timer.IncrementCycle();

			// A run that simply stops counting offers no resume point; once it is marked Cancelled
			// it resumes at cycle 3.
			Assert.False(timer.CanResume);
			timer.Cancelled	= true;
			Assert.True(timer.CanResume);
			Assert.Equal(3, timer.ResumeCycle);

			// After an error the resume point is the item after the last one counted.
			timer.Cancelled	= false;
			timer.Error	= Thrown();
			Assert.True(timer.CanResume);
			Assert.Equal(4, timer.ResumeCycle);
			// The item shown is 4, but the percentage still counts only the 3 items done.
			Assert.StartsWith("Error at 4 of 10 (30%)", timer.CycleStatus(true));

			while (timer.CanContinue)	timer.IncrementCycle();
			// Finishing the count clears the resume point to 0.
			Assert.Equal(0, timer.ResumeCycle);
			Assert.False(timer.CanResume);
		}

		[Fact]
		public void CycleStatus_ShortMediumAndLong()
		{
			HiResTimer	timer	= new HiResTimer(10);
			for (int i = 0; i < 3; i++)
			{
				Thread.Sleep(5);
				timer.IncrementCycle();
			}

			Assert.Equal("Processed 3 (30%)  ", timer.CycleStatus());

			string		medium	= timer.CycleStatus(false);
			Assert.StartsWith("Processed 3 (30%)  Run Time: ", medium);
			Assert.Contains("  Remaining: ", medium);
			Assert.DoesNotContain("Avg Cycle", medium);

			string		full	= timer.CycleStatus(true);
			Assert.StartsWith("Processed 3 of 10 (30%)  Run Time: ", full);
			Assert.Contains("  Avg Cycle: ", full);
			Assert.Contains("  Last Cycle: ", full);

			string		lines	= timer.CycleStatus(true, true);
			Assert.StartsWith("Processed 3 of 10 (30%)\r\nRun Time: ", lines);
			Assert.Contains("\r\nAvg Cycle: ", lines);
		}

		[Fact]
		public void CycleStatus_FirstMatchingStateWins()
		{
			HiResTimer	timer	= new HiResTimer(10);
			for (int i = 0; i < 3; i++)	timer.IncrementCycle();

			// Paused wins over Stopped, Stopped wins over Error, and Error wins over Completed.
			timer.Cancel	= true;
			timer.WillPause	= true;
			Assert.StartsWith("Paused at 3 of 10", timer.CycleStatus(true));
			Assert.Contains("Total Time: ", timer.CycleStatus(false));

			timer.WillPause	= false;
			timer.Error	= Thrown();
			Assert.StartsWith("Stopped at 3 of 10", timer.CycleStatus(true));

			timer.Cancel	= false;
			Assert.StartsWith("Error at 4", timer.CycleStatus(true));

			timer.Error	= null;
			timer.EndTime	= DateTime.Now;
			// Completed text omits "of 10" even in the full form and shows the count reached.
			Assert.StartsWith("Completed 3 (30%)  Run Time: ", timer.CycleStatus(true));
		}

		[Fact]
		public void ElapsedTimeString_EachUnit()
		{
			HiResTimer	timer	= new HiResTimer();

			// A long counts tenths of a millisecond, so 12345 is 1.2345 s and 937840000 is 93784
			// s, or 1 day 02:03:04. Without the second argument the fraction is dropped.
			Assert.Equal("< 0.1ms - ∞", timer.ElapsedTimeString(0L));
			Assert.Equal("2.5ms", timer.ElapsedTimeString(2.5));
			Assert.Equal("1s", timer.ElapsedTimeString(12345L));
			Assert.Equal("1.2345s", timer.ElapsedTimeString(12345L, true));
			Assert.Equal("1m 1s", timer.ElapsedTimeString(TimeSpan.FromSeconds(61)));
			Assert.Equal("1day 02:03:04", timer.ElapsedTimeString(937840000L));
			Assert.Equal("2weeks 01:00:00", timer.ElapsedTimeString(TimeSpan.FromDays(14) + TimeSpan.FromHours(1)));
		}
	}
}
