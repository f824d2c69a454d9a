/*
 * Times intervals with the Windows performance counter and reports them in milliseconds. Start
 * records the counter and an iteration count, Mark reads the time since Start without stopping,
 * and Stop records the end time and adds the interval to a running total. ElapsedTime and Report
 * use only the most recent Start and Stop pair. The constructor and every counter read throw
 * NotSupportedException when the counter call fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class StopWatch
	{
		[DllImportAttribute("kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
		static extern int QueryPerformanceCounter(ref Int64 count);
		[DllImportAttribute("kernel32.dll", EntryPoint = "QueryPerformanceFrequency")]
		static extern int QueryPerformanceFrequency(ref Int64 frequency);
		private Int64 startTime;
		private Int64 stopTime;
		private Int64 frequency;
		/// <summary>
		/// Divides the last interval in Report; a count of zero makes the double division give
		/// Infinity or NaN instead of throwing.
		/// </summary>
		private int iterations = 1;
		private double total = 0;

		public StopWatch()
		{
			if (QueryPerformanceFrequency(ref frequency) == 0)
			{
				throw new System.NotSupportedException("QueryPerformanceCounter");
			}
			startTime = 0;
			stopTime = 0;
		}
		public double TotalElapsedTime { get { return total; } set { total = value; } }
		public Int64 Start(int iterations)
		{
			this.iterations = iterations;

			startTime = QueryPerfCounter();
			return startTime;
		}
		public String Mark(String mark)
		{
			return mark + ": " + ConvertToTime(QueryPerfCounter() - startTime).ToString() + " ms";
		}

		public Int64 Stop()
		{
			stopTime = QueryPerfCounter();
			// Adds each Start-to-Stop interval, so TotalElapsedTime accumulates across repeated
			// runs until it is reset through its setter.
			total += ElapsedTime; 

			return stopTime;
		}

		public double ElapsedTime { get { return ConvertToTime(stopTime - startTime); } }

		public String Report
		{
			get { return ((ElapsedTime) / iterations).ToString() + " milliseconds per iteration"; }
		}

		/// <summary>
		/// Converts counter ticks to milliseconds, so with a frequency of 10,000,000 a delta of
		/// 25,000 gives 2.5 ms.
		/// </summary>
		public double ConvertToTime(Int64 delta)
		{
			return delta * 1000.0 / frequency;
		}

		
		public Int64 QueryPerfCounter()
		{ 
			Int64 time = 0; 
			if (QueryPerformanceCounter(ref time) == 0) 
			{ 
				throw new System.NotSupportedException("QueryPerformanceCounter"); 
			}
			return time;
		}

		/// <summary>
		/// Converts the raw counter reading itself rather than an interval from Start.
		/// </summary>
		public double QueryTime(bool inSeconds)
		{
			if ( inSeconds)
				return ConvertToTime(QueryPerfCounter())/1000;
			return  ConvertToTime(QueryPerfCounter());
		}
	}

}
