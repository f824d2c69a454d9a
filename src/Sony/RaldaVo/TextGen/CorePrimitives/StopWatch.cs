using System;
using System.Runtime.InteropServices;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{
	/// <summary>
	/// The StopWatch class makes use the return from the Windows
	/// kernel'ss QueryPerformanceCounter function. It is a high resolution
	/// timer and should not the time source of record. It should only be used
	/// as a relative measurement tool.
	/// </summary>
	public class StopWatch
	{
		/// <summary>
		/// Used only as the divisor in Report. Start(0) then gives infinity or NaN.
		/// </summary>
		private int iterations = 1;		// iteration count that this timer is running

		#region dll imports
		[DllImport("kernel32.dll")]
		private static extern int QueryPerformanceCounter(ref long count);

		[DllImport("kernel32.dll")]
		private static extern int QueryPerformanceFrequency(ref long frequency);
		#endregion

		#region members
		private long startTime;		// the start time
		private long stopTime;		// the stop time
		private long frequency;		// the frequency of the timer
		private double total;		// the total time on the timer
		#endregion

		#region constructors
		/// <summary>
		/// The constructor
		/// </summary>
		public StopWatch()
		{
			// A return of 0 means no high-resolution counter, so construction fails instead of
			// dividing by zero in ConvertToTime.
			if (QueryPerformanceFrequency(ref frequency) == 0)
			{
				throw new System.NotSupportedException("QueryPerformanceCounter");
			}

			startTime = 0;
			stopTime = 0;
		}
		#endregion

		#region properties

		/// <summary>
		/// The TotalElapsedTime property, which removes the possibility that this class
		/// would have to keep two copies of something almost exactly the same.
		/// </summary>
		public double TotalElapsedTime
		{
			get
			{
				return total;
			}
			set
			{
				total = value;
			}
		}
		#endregion

		#region methods

		/// <summary>
		/// This method resets the start time for the StopWatch class. It reports 
		/// the number of iterations that this run represents when later calling the
		/// Report method.
		/// </summary>
		/// <param name="iterations"></param>
		public long Start(int iterations)
		{
			this.iterations = iterations;
			this.startTime = QueryPerfCounter();
			return startTime;
		}

		/// <summary>
		/// This method returns a prebulit message to stick into an output string.
		/// </summary>
		/// <param name="mark"></param>
		public string Mark(string mark)
		{
			long time = QueryPerfCounter();
			long delta = time - startTime;
			return mark + ": " + ConvertToTime(delta) + " ms";
		}

		/// <summary>
		/// This method stops the counter, calculates the elapsed time, and 
		/// accumulates it in the total amount.
		/// </summary>
		public long Stop()
		{
			stopTime = QueryPerfCounter();
			// Stop can be called more than once. Each call adds the time since the last Start, so
			// overlapping spans are counted twice.
			this.total += this.ElapsedTime;
			return stopTime;
		}

		/// <summary>
		/// This method returns the elapsed time spent in the counter.
		/// </summary>
		public double ElapsedTime
		{
			get
			{
				return ConvertToTime(stopTime - startTime);
			}
		}

		/// <summary>
		/// This method reports the time spent per iteration.
		/// </summary>
		public string Report
		{
			get
			{
				double averageTimePerIteration = this.ElapsedTime / iterations;
				return averageTimePerIteration + " milliseconds per iteration";
			}
		}

		/// <summary>
		/// This method converts the delta (or difference) into a real time value.
		/// </summary>
		/// <param name="delta"></param>
		public double ConvertToTime(long delta)
		{
			// Ticks become milliseconds. At a frequency of 10,000,000, 25,000 ticks is 2.5 ms.
			return (double)delta * (double)1000 / (double)frequency;
		}

		/// <summary>
		/// This method returns the return of the QueryPerformanceCounter function.
		/// </summary>
		public long QueryPerfCounter()
		{
			long time = 0;
			if (QueryPerformanceCounter(ref time) == 0)
			{
				// this should not likely happen, so I will not even worry about reporting the error.
				throw new System.NotSupportedException("QueryPerformanceCounter");
			}
			return time;
		}

		/// <summary>
		/// Returns the current time from the StopWatch class. This is relative and not
		/// an accurate time to associate with the time of day.
		/// </summary>
		/// <remarks>
		/// If the time needs to be absolute, then it needs QueryPerformanceCounter to run
		/// since the start of the processor and pass that into this function.
		/// This function also assumes that startTime has been specified.
		/// </remarks>
		/// <param name="inSeconds"></param>
		public double QueryTime(bool inSeconds)
		{
			if (inSeconds)
			{
				// The counter's origin is arbitrary, so the result is only useful as a difference
				// between two calls.
				return this.ConvertToTime(QueryPerfCounter()) / 1000;
			}
			return this.ConvertToTime(QueryPerfCounter());
		}
		#endregion
	}
}
