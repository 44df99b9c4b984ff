/*
 * Times a counted run of work items and formats its progress for display. HiResTimer reads the
 * Windows performance counter through kernel32, or Environment.TickCount when no usable counter
 * exists, and keeps every time value in tenths of a millisecond. Each IncrementCycle call advances
 * the cycle count and refreshes the running, average, last-cycle and remaining figures that the
 * string and TimeSpan properties report. HiResEventArgs adds the payloads of the
 * System.ComponentModel worker event arguments to this timing state, and WorkerEvent records which
 * of those events last filled it.
 */
using System;
using System.Runtime.InteropServices;

namespace JalteNor
{
	/// <summary>
	/// Holds the state of one run: the counter marks, the cycle boundaries, and the cancel, error
	/// and pause flags that CycleStatus and RemainingTime read. It derives from EventArgs, so it
	/// can be passed as an event argument.
	/// </summary>
	public class HiResTimer : EventArgs
	{
		/// <summary>
		/// Both entry points return zero on failure, and the constructor treats a zero from
		/// QueryPerformanceFrequency as no counter.
		/// </summary>
		[DllImport(lib, EntryPoint="QueryPerformanceCounter")]
		private static extern int QueryPerformanceCounter (ref long count);
			
		[DllImport(lib, EntryPoint="QueryPerformanceFrequency")]
		private static extern int QueryPerformanceFrequency (ref long frequency);
		
		
		private string name = "";
	
		/// <summary>
		/// While this is false, Value reads Environment.TickCount and frequency is fixed at 1000
		/// counts a second.
		/// </summary>
		private bool isPerfCounterSupported = false;
		private long frequency = 0;
	
		private DateTime startTime = DateTime.Now;
		private DateTime endTime = DateTime.Now;
	
		/// <summary>
		/// Counter marks in tenths of a millisecond, taken from Value. The start mark is taken at
		/// construction, prev and last bracket the latest cycle, and the end mark is taken when
		/// EndTime is set. The end mark stays 0 until then, and TotalTime uses that 0 to fall back
		/// to the live value.
		/// </summary>
		private long startHiResTimerValue = 0;
		private long prevHiResTimerValue = 0;
		private long lastHiResTimerValue = 0;
		private long endHiResTimerValue = 0;
		
		/// <summary>
		/// runningTicks sums the cycle spans, with a paused cycle counted at the length of the
		/// cycle before it. remainingTicks is the estimate built from that sum.
		/// </summary>
		private long runningTicks = 0;
		private long remainingTicks = 0;
		
		/// <summary>
		/// The average is wall time since the start divided by the items counted in this run. The
		/// last-cycle figure is the latest span, including any pause.
		/// </summary>
		private long cycleAvgTicks = 0;
		private long cycleLastTicks = 0;
		
	
		//	use cycleCount for current cycle count
		protected long startCycle = 0;
		/// <summary>
		/// resumeCycle is the count a resumed run began at, and it is subtracted from the count
		/// when averaging. An endCycle of 0 means there is no end boundary.
		/// </summary>
		protected long resumeCycle = 0;
		protected long cycleCount = 0;
		protected long endCycle = 0;
	
	
		/// <summary>
		/// totalCount is endCycle minus startCycle, or 0 when no end is known. A positive value
		/// turns on percentages and remaining-time estimates.
		/// </summary>
		protected long totalCount = 0 ;
	
		/// <summary>
		/// willResume is set at construction and becomes isResume on the first IncrementCycle or
		/// CycleStatus call.
		/// </summary>
		protected bool isResume = false;
		protected bool willResume = false;
	
		/// <summary>
		/// cancel holds the request copied from DoWork, and cancelled holds the outcome copied from
		/// completion.
		/// </summary>
		protected bool cancel = false;
		protected bool cancelled = false;
		protected Exception error = null;
		private Exception userError = null;
		private bool completed = false;
		/// <summary>
		/// isPaused is set through WillPause. IncrementCycle turns it into wasPaused, so the next
		/// cycle update leaves the paused wall time out of runningTicks.
		/// </summary>
		protected bool isPaused = false;
		private bool wasPaused = false;
		
		
		/// <summary>
		/// Every constructor passes through the four-argument form. A plain count goes in as
		/// endCycle with a start of 0, so HiResTimer(50) gives endCycle 50 and totalCount 50.
		/// </summary>
		public HiResTimer () : this("", 0, 0, 0)
		{
		}
		public HiResTimer (string name) : this(name, 0, 0, 0)
		{
		}
		public HiResTimer (long totalCount) : this("", 0, 0, totalCount)
		{
		}
		public HiResTimer (string name, long totalCount) : this(name, 0, 0, totalCount)
		{
		}
		public HiResTimer (long startCycle, long endCycle) : this("", 0, startCycle, endCycle)
		{
		}
		public HiResTimer (string name, long startCycle, long endCycle) : this(name, 0, startCycle, endCycle)
		{
		}
		/// <summary>
		/// The resume forms take the cycle to continue from and the original start, so counting
		/// picks up mid-run.
		/// </summary>
		public HiResTimer (long resumeCycle, long originalStart, long endCycle) : this("", resumeCycle, originalStart, endCycle)
		{
		}
		public HiResTimer (string name, long resumeCycle, long originalStart, long endCycle)
		{
			this.HiResTimerConstruct(name, resumeCycle, originalStart, endCycle);
		}
		private void HiResTimerConstruct (string name, long resumeCycle, long originalStart, long endCycle)
		{
			// Frequency must be known before StartTime is set below, because Value divides by it.
			// A reported frequency of exactly 1000 is treated like the tick count, so time strings
			// show whole milliseconds.
			if ((QueryPerformanceFrequency(ref frequency) == 0) || frequency == 1000)
			{
				// Performance counters not supported or is actually a millisec timer
				frequency = 1000;
			}
			else
			{
				isPerfCounterSupported = true;
			}
			this.StartTime = DateTime.Now;
		
			this.name = name;
	
			// resume works according to cycle count assuming the total is at least still the same or greater.
			bool isResume = (resumeCycle > 0 && (endCycle == 0 || (resumeCycle < endCycle)));
		
			// originalStart is above 0, then don't reset it, else 0
			this.startCycle = (originalStart <= 0) ? 0 : originalStart;
					
			// is end boundary > 0, than passed else 0, if end condition set
			this.endCycle = (endCycle > 0) && (endCycle > originalStart) && (endCycle > resumeCycle) ? endCycle : 0;
			// cycle count (current count) is the resume point when resuming and the end boundary came after it, otherwise 0.
			cycleCount = (isResume && (endCycle == 0 || resumeCycle < this.endCycle)) ? resumeCycle : 0;		// wants a real resume if move past start
			// Example: resumeCycle 40, originalStart 10 and endCycle 100 give startCycle 10,
			// cycleCount 40, resumeCycle 40, totalCount 90 and willResume true. A resumeCycle at
			// or past the end leaves cycleCount at 0 and also drops endCycle and totalCount to 0.
			// The local isResume only feeds these values, and the field of that name stays false
			// here.
			this.resumeCycle = cycleCount;
			

			// total is the span between the boundaries when they were set, otherwise 0
			totalCount = endCycle > 0 && this.endCycle > startCycle ? this.endCycle - startCycle : 0;
						
			// will resume means that the cycle count is greater than 0
			this.willResume = cycleCount > 0 ? isResume : false;
		
			// Takes the first cycle marks at the starting count, which adds only the time since
			// StartTime to runningTicks, and stores totalCount through UpdateTotalStats.
			InitHiResTimer(cycleCount, totalCount);
		}
		/// <summary>
		/// Copies the timing and flag state, but not name, frequency, cancel or completed. After
		/// the copy, this instance measures against the source's counter marks.
		/// </summary>
		protected void CopyHiResTimer (HiResTimer hiResTimer)
		{
			startHiResTimerValue = hiResTimer.startHiResTimerValue;
			prevHiResTimerValue = hiResTimer.prevHiResTimerValue;
			lastHiResTimerValue = hiResTimer.lastHiResTimerValue;
			endHiResTimerValue = hiResTimer.endHiResTimerValue;
			runningTicks = hiResTimer.runningTicks;
			remainingTicks = hiResTimer.remainingTicks;
			startTime = hiResTimer.startTime;
			endTime = hiResTimer.endTime;
			cycleAvgTicks = hiResTimer.cycleAvgTicks;
			cycleLastTicks = hiResTimer.cycleLastTicks;
			startCycle = hiResTimer.startCycle;
			resumeCycle = hiResTimer.resumeCycle;
			cycleCount = hiResTimer.cycleCount;
			endCycle = hiResTimer.endCycle;
			totalCount = hiResTimer.totalCount;
			willResume = hiResTimer.willResume;
			isResume = hiResTimer.isResume;
			cancelled = hiResTimer.cancelled;
			error = hiResTimer.error;
			userError = hiResTimer.userError;
			isPaused = hiResTimer.isPaused;
			wasPaused = hiResTimer.wasPaused;
		}
	
		public string Name 
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}
	
		public long Frequency
		{
			get { return frequency; }
		}
		public long Value
		{
			get
			{
				// TickCount is in milliseconds, which matches the fixed frequency of 1000. When a
				// counter is supported, the raw count overwrites it.
				long nCurrent = Environment.TickCount;
				if (isPerfCounterSupported) QueryPerformanceCounter(ref nCurrent);
				// Counts are scaled to tenths of a millisecond. At a frequency of 3,000,000, a
				// count of 6,000,000 becomes 6,000,000 * 10000 / 3,000,000 = 20000, which is two
				// seconds. Whole seconds and the remainder are scaled apart, so a large raw count
				// from a fast counter does not overflow a long.
				nCurrent = nCurrent / this.Frequency * 10000 + nCurrent % this.Frequency * 10000 / this.Frequency;	// tenths of a millisecond
				return nCurrent;
			}
		}
		/// <summary>
		/// Setting this also restarts the counter marks and clears the cycle figures.
		/// </summary>
		private DateTime StartTime 
		{
			get { return startTime; }
			set 
			{ 
				startHiResTimerValue = prevHiResTimerValue = this.Value;
				cycleAvgTicks = cycleLastTicks = 0;
				startTime = value;
			}
		}
		/// <summary>
		/// Setting this freezes TotalTime at the current counter mark and marks the run completed,
		/// which CycleStatus can then report.
		/// </summary>
		public DateTime EndTime 
		{
			get { return endTime; }
			set 
			{ 
				endHiResTimerValue = this.Value;
				endTime = value;
				completed = true;
			}
		}
	
		public string RemainingTime 
		{
			get
			{
				if (this.UpdateRemainingTicks() <= 0) 
				{
					// With no estimate, "Complete" needs a count that reached its total. For
					// example, 10 of 10 gives ResumeCycle 0 and "Complete", while 7 of 10, or any
					// positive count without a total, gives "Unknown".
					if (this.ResumeCycle != 0 || cycleCount == 0 || (this.IsUsingTotal && cycleCount != totalCount)) return "Unknown";
					else return "Complete";
				}
				else return this.ElapsedTimeString(this.remainingTicks);
			}
		}

		public TimeSpan RemainingTimeSpan
		{
			// Tenth-millisecond ticks times 1000 give TimeSpan's 100-nanosecond ticks, so 20000
			// becomes 20,000,000, which is two seconds.
			get { return new TimeSpan(this.remainingTicks * 1000); }
		}
	
		public string RunningTime 
		{
			get { return this.ElapsedTimeString(this.runningTicks); }
		}
		
		public TimeSpan RunningTimeSpan
		{
			get { return new TimeSpan(this.runningTicks * 1000); }
		}
	
		public string TotalTime 
		{
			// Before EndTime is set, this uses the live counter and so grows like LifeTime. After
			// that, it stops at the end mark.
			get { return this.ElapsedTimeString(((endHiResTimerValue > 0 ? endHiResTimerValue : this.Value) - startHiResTimerValue)); }
		}
	
		public TimeSpan TotalTimeSpan
		{
			get { return new TimeSpan(((endHiResTimerValue > 0 ? endHiResTimerValue : this.Value) - startHiResTimerValue) * 1000); }
		}
		
		public string LifeTime 
		{
			get { return this.ElapsedTimeString(this.Value - startHiResTimerValue); }
		}
	
		public TimeSpan LifeTimeSpan
		{
			get { return new TimeSpan((this.Value - startHiResTimerValue) * 1000); }
		}
		public long StartCycle
		{
			get { return startCycle; }
		}
		public long ResumeCycle
		{
			get 
			{ 
				// Returns 0 when nothing was counted or the total was reached. When an error is
				// set, it adds one to the count, so a count of 7 gives 8.
				return cycleCount <= 0 || (cycleCount >= totalCount && this.IsUsingTotal) ? 0 : cycleCount + (error == null ? 0 : 1); 
			}
		}
		public long CycleCount
		{
			get { return cycleCount; }
		}
		public long EndCycle
		{
			get { return endCycle; }
		}
		public long TotalCount
		{
			get { return totalCount; }
		}
		public bool IsUsingTotal { get { return totalCount > 0; } }
		/// <summary>
		/// The long.MaxValue test keeps the next ++cycleCount in IncrementCycle from overflowing.
		/// </summary>
		public bool CanContinue { get { return (!this.IsUsingTotal || cycleCount < totalCount) && (cycleCount < long.MaxValue); } }
		
		
		public string CycleAvgTime 
		{
			get { return this.ElapsedTimeString(cycleAvgTicks, true); }
		}
	
		public TimeSpan CycleAvgTimeSpan
		{
			get { return new TimeSpan(cycleAvgTicks * 1000); }
		}
	
		public string CycleLastTime 
		{
			get { return this.ElapsedTimeString(cycleLastTicks, true); }
		}
	
		public TimeSpan CycleLastTimeSpan
		{
			get { return new TimeSpan(cycleLastTicks * 1000); }
		}
		public bool Cancel
		{
			get { return this.cancel; }
			set { this.cancel = value; }
		}
		public bool Cancelled
		{
			get { return this.cancelled; }
			set { this.cancelled = value; }
		}
		public Exception Error
		{
			get { return this.error; }
			set { this.error = value; }
		}
		public Exception UserError
		{
			get { return this.userError; }
			set { this.userError = value; }
		}
		public bool CanResume //if cancelled or errored and the cycle count is past the start cycle, than can resume
		{ 
			get 
			{
				return (this.cancelled || this.error != null) && this.ResumeCycle > 0 ? true : false; 
			}
		}
		public bool IsResume { get { return this.isResume; } }
		public bool IsPaused { get { return this.isPaused; } }
		/// <summary>
		/// The pause reaches the figures only through IncrementCycle, which sets wasPaused.
		/// </summary>
		public bool WillPause { set { isPaused = value; } }
		public bool WasPaused { get { return this.wasPaused; } set { this.wasPaused = value; } }
		protected bool Completed { get { return completed; } set { completed = value; } }
		/// <summary>
		/// Reading this has side effects: it stores totalCount again and recomputes remainingTicks.
		/// </summary>
		public int Percentage { get { return this.UpdateTotalStats(totalCount); } }
	
		public int IncrementCycle()
		{
			// The resume state takes effect on the first increment after construction and holds
			// for the run. The averages then start excluding the items before the resume point.
			if (willResume) this.isResume = true;
			this.willResume = false;
			// The count is incremented before the update, so the new marks close the cycle that
			// just finished.
			this.UpdateCycleStats(++cycleCount);
			// This must come after the update, because UpdateCycleStats clears wasPaused. The flag
			// then changes how the next increment measures its cycle.
			if (this.isPaused) this.wasPaused = true;
			return this.Percentage;
		}
		/// <summary>
		/// A total is accepted only when none exists yet and the value is not negative. The end
		/// boundary becomes total plus startCycle, so a start of 10 and a total of 50 give endCycle
		/// 60. Once a total exists, the argument is ignored and only the percentage is recomputed.
		/// </summary>
		public int InitTotalCount(long totalCount)
		{
			if (!IsUsingTotal && totalCount >= 0) 
			{
				this.totalCount = totalCount;
				endCycle = this.totalCount + startCycle;
			}
			return UpdateTotalStats(this.totalCount);
		}
		public int InitHiResTimer()
		{
			return InitHiResTimer(this.cycleCount, this.totalCount);
		}
		private int InitHiResTimer(long cycleCount, long totalCount)
		{
			this.cycleCount = UpdateCycleStats(cycleCount);
			return UpdateTotalStats(totalCount);
		}
		private int UpdateTotalStats(long totalCount)
		{
			this.totalCount = totalCount;
			this.UpdateRemainingTicks();
			
			int percentage = 0;
			if (this.totalCount > 0) 
			{
				// The cast truncates, so 3 of 8 gives 37.5 and then 37. The result is clamped to 0
				// to 100, so a count past the total still reads 100.
				percentage = (int)((double)cycleCount/this.totalCount * 100);
				if (percentage > 100) percentage = 100;
				else if (percentage < 0) percentage = 0;
			}
			return percentage;
		}
		private long UpdateCycleStats(long cycleCount)
		{										
			long lTmp = this.Value;			
			
			this.cycleCount = (cycleCount >= 0) ? cycleCount : 0;
			
			long elapsed;
			// elapsed first holds the previous cycle's span, taken before the marks shift, so a
			// cycle that spanned a pause can reuse it.
			elapsed = lastHiResTimerValue - prevHiResTimerValue;
			// On the first call last is still 0, so prev stays at the start mark.
			prevHiResTimerValue = lastHiResTimerValue != 0 ? lastHiResTimerValue : prevHiResTimerValue;
			lastHiResTimerValue = lTmp;
			
			
			// Normally the cycle's own span is counted. After a pause, the previous span stands
			// in. Example: with marks at 100 and 150, and a pause lasting until 900, the update
			// adds 50 rather than 750.
			if (!wasPaused) elapsed = lastHiResTimerValue - prevHiResTimerValue;
			
			
			runningTicks += elapsed;
			
			remainingTicks = this.UpdateRemainingTicks();
			wasPaused = false;
														
			// Unlike runningTicks, this keeps the full span with the pause included, which is 750
			// in the example above.
			cycleLastTicks = lastHiResTimerValue - prevHiResTimerValue;
			
			long iCurrCount = isResume ? this.cycleCount - resumeCycle : this.cycleCount;
						
			// Example: a run resumed at 40 and now at 50, with 20000 ticks gone since the start,
			// gives 2000 ticks (0.2 s) per item.
			if (iCurrCount > 0) cycleAvgTicks = (long)((lTmp - startHiResTimerValue) / ((double)(iCurrCount > 0 ? iCurrCount : 1)));
			else cycleAvgTicks = 0;
			
			return this.cycleCount;
		}
		private long UpdateRemainingTicks()
		{
			// The estimate is the average running time per item counted this run, times the items
			// left to the total. Example: 20000 ticks over 4 items, at 4 of 10, gives 5000 times
			// 6, which is 30000 ticks or three seconds.
			long useCurrCount = isResume ? cycleCount - resumeCycle : cycleCount;
			
			long remCount = totalCount - cycleCount;
			
			if (IsUsingTotal && useCurrCount > 0)
				remainingTicks = (long)((runningTicks / (double)(useCurrCount > 0 ? useCurrCount : 1)) * remCount);
			else remainingTicks = 0;
			
			return remainingTicks;
		}
	
		public string CycleStatus()
		{
			return this.CycleStatus(null, false);
		}
		public string CycleStatus(bool? isLongNotMedFormat)
		{
			return this.CycleStatus(isLongNotMedFormat, false);
		}
		public string CycleStatus(bool? isLongNotMedFormat, bool withNewLines)
		{
			// A null argument selects the short form, which gives the position only. False selects
			// the medium form, which adds run times, and true selects the long form, which adds
			// cycle times and any error.
			bool isMedFormat = isLongNotMedFormat != null && !isLongNotMedFormat.Value;
			bool isLongFormat = isLongNotMedFormat != null && isLongNotMedFormat.Value;
			bool isCountStart = false;
		
			int percentage = this.Percentage;
			// Reading Percentage first refreshes remainingTicks. A count at or below zero is
			// clamped to 0 in the stored state and marks the status as a start.
			if (this.cycleCount <= 0)
			{
				isCountStart = true;
				this.cycleCount = 0;
			}
		
			string retStr = "";
			if (cycleCount >= 0) 
			{
				// The first matching state wins, in this order: paused, resuming, starting,
				// stopped, error, completed, and otherwise processed. Resume and start show the
				// next item, which is cycleCount plus one.
				if (IsPaused) retStr = "Paused at " + this.cycleCount.ToString("##0");
				else if (this.willResume) retStr = "Resuming at item " + (this.cycleCount + 1).ToString("##0");
				else if (isCountStart) retStr = "Starting at item " + (this.cycleCount + 1).ToString("##0");
				else if (this.cancel || this.cancelled) retStr = "Stopped at " + this.cycleCount.ToString("##0");
				else if (this.error != null) retStr = "Error at " + this.ResumeCycle.ToString("##0");
				else if (this.completed) retStr = "Completed " + this.cycleCount.ToString("##0");
				else retStr = "Processed " + this.cycleCount.ToString("##0");
			}
		
			// " of N" appears for a resumed run with a positive start, or in the long form unless
			// the run completed without cancel or error. At 30 of 100, the long form gives
			// "Processed 30 of 100 (30%)" and the short form gives "Processed 30 (30%)".
			if ((isLongFormat || !isCountStart || (isResume && startCycle > 0)) && cycleCount >= 0 && totalCount > 0)
				retStr += (!((!isResume || startCycle <= 0) && (!isLongFormat || (completed && !cancel && !cancelled && error == null))) ? " of " + totalCount.ToString("##0") : "") 
					+ (!isCountStart ? " (" + this.Percentage.ToString("##0") + "%)" : "") + (withNewLines ? "\r\n" : "  ");
			else retStr += (withNewLines ? "\r\n" : "  ");
						
			// Remaining time appears only while the run is active and has an estimate. Total time
			// appears once the run is paused or completed.
			if ((isMedFormat || isLongFormat) && (!isCountStart || isPaused || completed || remainingTicks > 0))
				retStr += "Run Time: " + this.RunningTime 
					+ (!isPaused && !completed && remainingTicks > 0 ? "  Remaining: " + this.RemainingTime : "")
					+ (isPaused || completed ? "  Total Time: " + this.TotalTime : "")
					+ (withNewLines ? "\r\n" : "  ") ;
		
			if (isLongFormat && !isCountStart)
				retStr += "Avg Cycle: " + this.CycleAvgTime
					+ (!completed ? "  Last Cycle: " + this.CycleLastTime : "")
					+ (withNewLines ? "\r\n" : "  ") ;
		
			if (error != null && isLongFormat)
				retStr += (withNewLines ? "\r\n" : "") + "\r\nError: " + error.Message + "\r\nFrom: " + error.TargetSite.ToString();
		
			// This does the same as IncrementCycle, so "Resuming at item" appears only until the
			// first status call or increment.
			if (willResume) isResume = true;
			this.willResume = false;
			return retStr;
		}
	
		/// <summary>
		/// Convert TimeSpan to a readable string
		/// </summary>
		/// <param name="elapsedTimeSpan">The TimeSpan to convert to a readable string</param>
		/// <returns>The generated readable string.</returns>
		/// <remarks>Since ElapsedTimeString() is not reentrant, it is wrapped in a lock.</remarks>
		public string ElapsedTimeString(TimeSpan elapsedTimeSpan)
		{
			return ElapsedTimeString(elapsedTimeSpan, false);
		}
		public string ElapsedTimeString(TimeSpan elapsedTimeSpan, bool fullDecimalsIfSecs)
		{
			// TimeSpan ticks are 100 ns, so dividing by 1000 gives tenths of a millisecond.
			return this.ElapsedTimeString(elapsedTimeSpan.Ticks / 1000, fullDecimalsIfSecs);
		}
		public string ElapsedTimeString(double elapsedMilliSeconds)
		{
			return this.ElapsedTimeString(elapsedMilliSeconds, false);
		}
		public string ElapsedTimeString(double elapsedMilliSeconds, bool fullDecimalsIfSecs)
		{
			// The cast truncates to whole tenths, so 12.34 ms becomes 123 ticks.
			return this.ElapsedTimeString((long)(elapsedMilliSeconds * MILLISEC_TICKS), fullDecimalsIfSecs);
		}
		public string ElapsedTimeString(long elapsed10thMilliSecTicks)
		{
			return this.ElapsedTimeString(elapsed10thMilliSecTicks, false);
		}
		/// <summary>
		/// Input below one tick with a counter, or below ten ticks without one, returns "&lt;
		/// 0.1ms" or "&lt; 1ms". " - ∞" is added when the input is zero or negative.
		/// </summary>
		public string ElapsedTimeString(long elapsed10thMilliSecTicks, bool fullDecimalsIfSecs)
		{
			// lock allows only one thread to execute this function since this is not reentrant
			// due to shared variables
			lock (this)
			{
				// Ticks are tenths of a millisecond.
				if (elapsed10thMilliSecTicks < (isPerfCounterSupported ? MILLI10TH_TICKS : MILLISEC_TICKS))
					return (isPerfCounterSupported ? "< 0.1ms" : "< 1ms") + (elapsed10thMilliSecTicks <= 0 ? " - ∞" : ""); // no negatives allowed, ignore.
			
				double total = elapsed10thMilliSecTicks;  // use doubles for the division operation
				string timeString = "";
				// isSecDec means a larger unit was already written, so later parts are
				// zero-padded. isHourFormat switches to hh:mm:ss with no unit letters.
				bool isSecDec = false;
				bool isHourFormat = false;

				// Note:  To reduce code we'll cascade getting to the smallest part.
				// weeks
				if (total >= WEEK_TICKS)
				{
					int iWeeks = (int)(total/WEEK_TICKS);
					timeString = iWeeks.ToString()
						+ (iWeeks == 1 ? "week " : "weeks ");
					total -= iWeeks*WEEK_TICKS;
				}
				// days
				if (total >= DAY_TICKS)
				{
					int iDays = (int)(total/DAY_TICKS);
					timeString += iDays.ToString() 
						+ (iDays == 1 ? "day " : "days ");
					total -= iDays*DAY_TICKS;
				}
				// hours
				if (total >= HOUR_TICKS)
				{
					// Example: 37,250,000 ticks (one hour, two minutes, five seconds) writes "01:"
					// here, then "02:" and "05", giving "01:02:05". An exact hour returns
					// "01:00:00" through the padding below.
					isHourFormat = true;
					int iHours = (int)(total/HOUR_TICKS);
					timeString += iHours.ToString("00") 
						+ ":";
					total -= iHours*HOUR_TICKS;
					if (total < MINUTE_TICKS) timeString += "00:";
					if (total < SECOND_TICKS) 
					{
						timeString += "00";
						return timeString;
					}
					isSecDec = true;
				}
				// minutes
				if (total >= MINUTE_TICKS)
				{
					// Without hours, minutes carry a unit letter, so two minutes five seconds
					// gives "2m 5s" and exactly two minutes gives "2m 0s".
					int iMins = (int)(total/MINUTE_TICKS);
					timeString += iMins.ToString(isSecDec && isHourFormat ? "00" : "0") // mm
						+ (isSecDec && isHourFormat ? ":" : MINS + " ");
					total -= iMins*MINUTE_TICKS;
					if (total < SECOND_TICKS) 
					{
						timeString += (isSecDec && isHourFormat ? "00" : "0")
						+ (isHourFormat ? "" : SECS);
						return timeString;
					}
					isSecDec = true;
				}
				// seconds
				if (total >= SECOND_TICKS)
				{
					// fullDecimalsIfSecs matters only when seconds are the largest unit. With it,
					// 51234 ticks give "5.1234s", and exactly 50000 gives "5.0000s", or "5.000s"
					// without a counter. Without it, 51234 ticks give "5s".
					int iSecs = (int)(total/SECOND_TICKS);
					timeString += iSecs.ToString(isSecDec && isHourFormat ? "00" : "0")
						+ (!isSecDec && fullDecimalsIfSecs ? "." : "");
					total -= iSecs*SECOND_TICKS;
					if (!(total >= MILLI10TH_TICKS && !isSecDec && fullDecimalsIfSecs)) 
					{
						timeString += isHourFormat ? "" : isPerfCounterSupported 
							? (!isSecDec && fullDecimalsIfSecs ? "0000" : "") + SECS
							: (!isSecDec && fullDecimalsIfSecs ? "000" : "") + SECS;
						return timeString;
					}
					isSecDec = true;
				}
				// milliseconds
				if (total >= MILLI10TH_TICKS)
				{
					// Whole milliseconds come first, then the leftover tenth as one digit when a
					// counter is present. So 1234 ticks give "123.4ms", and 1230 give "123.0ms",
					// or "123ms" without a counter.
					int iMillisecs = (int)(total/MILLISEC_TICKS);
					timeString += iMillisecs.ToString(isSecDec ? "000" : "0");
					total -= iMillisecs * MILLISEC_TICKS;
					if (!isPerfCounterSupported) timeString += isSecDec ? SECS : MSECS;
					else
						timeString += total >= MILLI10TH_TICKS ? (isSecDec ? "" : ".") + ((int)total).ToString("0") + (isSecDec ? SECS : MSECS)
							: (isSecDec ? "0" : ".0") + (isSecDec ? SECS : MSECS);
				}

				return timeString;
			}
		}
	
	
		#region T/C
		private const string lib = "kernel32.dll";

		private const double WEEK_TICKS = 6048000000;  // 7 * 24 * 3600 * 1000 * 10
		private const double DAY_TICKS = 864000000;    // 24 * 3600 * 1000 * 10
		private const double HOUR_TICKS = 36000000;    // 3600 * 1000 * 10
		private const double MINUTE_TICKS = 600000;    // 60 * 1000 * 10
		private const double SECOND_TICKS = 10000;     // 1000 * 10
		private const double MILLISEC_TICKS = 10;      // 1 * 10
		/// <summary>
		/// All of these constants use the tenth-millisecond unit that Value returns.
		/// </summary>
		private const double MILLI10TH_TICKS = 1;

		const string MINS = "m";
		const string SECS = "s";
		const string MSECS = "ms";

		#endregion
	}
	
	
	/// <summary>
	/// Pairs a timer with the argument, result, user state and progress of a worker's DoWork,
	/// ProgressChanged and RunWorkerCompleted events, which the Copy methods fill.
	/// </summary>
	public class HiResEventArgs : HiResTimer
	{
		private object argument = null;
		private object realResult = null;
		private object realUserState = null;
		
		/// <summary>
		/// This is the worker's reported value and is kept apart from the computed Percentage,
		/// although both copy methods fill it from Percentage.
		/// </summary>
		internal int progressPercentage = 0;
		
		internal WorkerEvent lastEvent = WorkerEvent.None;
		
		TimeSpan reportRate = new TimeSpan(0);
				
		public HiResEventArgs () : base()
		{
		}
		public HiResEventArgs (string name) : base(name)
		{
		}
		public HiResEventArgs (object argument) : base()
		{
			this.argument = argument;
		}
		public HiResEventArgs (string name, object argument) : base(name)
		{
			this.argument = argument;
		}
		public HiResEventArgs (object argument, long totalCount) : base(totalCount)
		{
			this.argument = argument;
		}
		public HiResEventArgs (string name, object argument, long totalCount) : base(name, totalCount)
		{
			this.argument = argument;
		}
		public HiResEventArgs (object argument, long startCycle, long endCycle) : base(startCycle, endCycle)
		{
			this.argument = argument;
		}
		public HiResEventArgs (string name, object argument, long startCycle, long endCycle) : base(name, startCycle, endCycle)
		{
			this.argument = argument;
		}
		public HiResEventArgs (object argument, long resumeCycle, long originalStart, long endCycle) : base(resumeCycle, originalStart, endCycle)
		{
			this.argument = argument;
		}
		public HiResEventArgs (string name, object argument, long resumeCycle, long originalStart, long endCycle) : base(name, resumeCycle, originalStart, endCycle)
		{
			this.argument = argument;
		}

		
		/// <summary>
		/// The new instance's constructor takes fresh counter marks, which CopyHiResTimer then
		/// overwrites with the source's. Name and completed keep the new instance's values.
		/// </summary>
		public static HiResEventArgs CopyOfHiResEventArgs (HiResEventArgs hiResEventArgs)
		{
			HiResEventArgs retHee = new HiResEventArgs(hiResEventArgs.argument);
			retHee.argument = hiResEventArgs.argument;
			retHee.cancel = hiResEventArgs.cancel;
			retHee.error = hiResEventArgs.error;
			retHee.realResult = hiResEventArgs.realResult;
			// Reading the source's Percentage also refreshes the source's remainingTicks.
			retHee.progressPercentage = hiResEventArgs.Percentage;
			retHee.realUserState = hiResEventArgs.realUserState;
			retHee.cancelled = hiResEventArgs.cancelled;
			retHee.lastEvent = hiResEventArgs.lastEvent;
			retHee.reportRate = hiResEventArgs.reportRate;
			retHee.CopyHiResTimer(hiResEventArgs);
			return retHee;
		}
		/// <summary>
		/// Copies the same fields into this existing instance, except that lastEvent keeps its
		/// current value.
		/// </summary>
		public void CopySubHiResEventArgs (HiResEventArgs hiResEventArgs)
		{
			argument = hiResEventArgs.argument;
			cancel = hiResEventArgs.cancel;
			error = hiResEventArgs.error;
			realResult = hiResEventArgs.realResult;
			progressPercentage = hiResEventArgs.Percentage;
			realUserState = hiResEventArgs.realUserState;
			cancelled = hiResEventArgs.cancelled;
			reportRate = hiResEventArgs.reportRate;
			this.CopyHiResTimer(hiResEventArgs);
		}
		public void CopyDoWorkEventArgs (System.ComponentModel.DoWorkEventArgs dwEventArgs)
		{
			lastEvent = WorkerEvent.DoWork;
			argument = dwEventArgs.Argument;
			realResult = dwEventArgs.Result;
			cancel = dwEventArgs.Cancel;
		}
		public void CopyProgressEventArgs (System.ComponentModel.ProgressChangedEventArgs pcEventArgs, bool firstProgress)
		{
			lastEvent = (firstProgress ? WorkerEvent.FirstProgress : WorkerEvent.ProgressChanged);
			progressPercentage = pcEventArgs.ProgressPercentage;
			realUserState = pcEventArgs.UserState;
		}
		public void CopyCompletedEventArgs(System.ComponentModel.RunWorkerCompletedEventArgs rcEventArgs)
		{
			lastEvent = WorkerEvent.RunWorkerCompleted;
			cancelled = rcEventArgs.Cancelled;
			error = rcEventArgs.Error;
			// The result is cleared first, so a cancelled or failed run keeps no earlier result.
			// RunWorkerCompletedEventArgs.Result throws after a cancel or an error, so it is read
			// only in the last branch. A local Cancel request also reports Cancelled.
			realResult = null;
			if (this.Cancel || rcEventArgs.Cancelled) lastEvent = WorkerEvent.Cancelled;
			else if (rcEventArgs.Error != null) lastEvent = WorkerEvent.Error;
			else realResult = rcEventArgs.Result;
		}
		/// <summary>
		/// Writes each field as a labelled, bracketed entry, with values cut to 40 characters, then
		/// appends the long CycleStatus and the alive time. Calling it changes state the same way
		/// CycleStatus and Percentage do.
		/// </summary>
		public static string StandardArgValues(HiResEventArgs hiResEventArgs, bool withCycleTimes, bool withNewLines)
		{
			string outStr = "";
			outStr += "Last Event:\t[" + hiResEventArgs.lastEvent.ToString() + (withNewLines ? "]\r\n" : "] ");
			outStr += "DoWork Argument:\t[" + GetObjectDataString(hiResEventArgs.argument, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Argument Type:\t[" + GetObjectTypeString(hiResEventArgs.argument, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "DoWork Cancel:\t[" + (hiResEventArgs.Cancel.ToString()) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Progress Percent:\t[" + hiResEventArgs.Percentage.ToString() + (withNewLines ? "]\r\n" : "] ");
			outStr += "Progress UserState:\t[" + GetObjectDataString(hiResEventArgs.realUserState, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "UserState Type:\t[" + GetObjectTypeString(hiResEventArgs.realUserState, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Completion Result:\t[" + GetObjectDataString(hiResEventArgs.realResult, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Result Type:\t[" + GetObjectTypeString(hiResEventArgs.realResult, 40) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Completion Cancel:\t[" + (hiResEventArgs.Cancelled.ToString()) + (withNewLines ? "]\r\n" : "] ");
			outStr += "Completion Error:\t[" + (hiResEventArgs.error == null ? "null" : hiResEventArgs.error.Message) + (withNewLines ? "]\r\n\r\n" : "] ");

			outStr += hiResEventArgs.CycleStatus(true, withNewLines) + (withNewLines ? "\r\n" : "  ") + "Alive Time: " + hiResEventArgs.LifeTime;
			
			return outStr;
		}
		private static string GetObjectDataString(object theObject, int maxLength)
		{
			return GetObjectString(theObject, maxLength, false, false);
		}
		private static string GetObjectTypeString(object theObject, int maxLength)
		{
			return GetObjectString(theObject, maxLength, true, false);
		}
		private static string GetObjectString(object theObject, int maxLength, bool returnType, bool shortType)
		{
			if (theObject == null) return "null";
		
			string retObj = returnType ? theObject.GetType().ToString() : theObject.ToString();
			if (returnType)
			{
				// Keeps only the text after the last dot, so a namespaced type name becomes its
				// bare class name.
				if (shortType && retObj.LastIndexOf('.') > 0) retObj = retObj.Substring(retObj.LastIndexOf('.') + 1);
				if (retObj.Length > maxLength) 
				{
					// Type names that are too long keep their end, so the class name stays
					// visible. Data strings keep their start instead, and both are marked
					// with "...".
					retObj = retObj.Substring(retObj.Length - (maxLength - 3));
					// With maxLength 40, a 50-character type name keeps its last 37 characters
					// after "...", which makes 40 in all.
					retObj = "..." + retObj;
				}
			}
			else
			{
				if (retObj.Length > maxLength) 
				{
					retObj = retObj.Substring(0, maxLength - 3);
					retObj += "...";
				}
			}
			return retObj;
		}
		public WorkerEvent LastEvent
		{
			get { return lastEvent; }
			set { lastEvent = value; }
		}
		public TimeSpan ReportRate
		{
			get { return reportRate; }
			set { reportRate = value; }
		}
		public object Argument
		{
			get { return argument; }
		}
		public int ProgressPercentage
		{
			get { return progressPercentage; }
			set { progressPercentage = value; }
		}
		public object RealResult
		{
			get { return realResult; }
			set { realResult = value; }
		}
		public object RealUserState
		{
			get { return realUserState; }
			set { realUserState = value; }
		}
	}

	/// <summary>
	/// FirstProgress is -1, so order comparisons rank it below None and below every run event.
	/// </summary>
	public enum WorkerEvent
	{
		// Undefined is None, a worker's last event before any run. The events that end a run come last,
		// from RunWorkerCompleted on, since HiResBackgroundWorker.CanStart compares by this order.
		FirstProgress = -1, Undefined = 0, None = 0, DoWork = 1, ProgressChanged = 2, Paused = 3, WillPause = 4, RunWorkerCompleted = 5, Cancelled = 6, Error = 7
	}
}
