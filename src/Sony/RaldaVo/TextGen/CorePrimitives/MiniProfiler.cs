/*
 * Measures, per thread, how long code spends between named marks inside named sections, and sums
 * the times over repeated passes, counting in high-resolution counter ticks. Every public static
 * call goes to one shared instance's TakeSample, which finds the calling thread's storage and
 * updates it. BeginSection pushes a section name. Each Mark closes the block opened by the
 * previous mark and opens a new one, and EndSection closes the last block and pops the section, so
 * BeginSection must come first. Report converts the summed ticks to milliseconds and writes, for
 * each block, its average time and its share of the total to profile.txt.
 */
using System;
using System;


using System.Diagnostics;

using System.Collections;

using System.Threading;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{
	/// <summary>

	/// Aggregating (across calls) profiler for performance analysis

	/// </summary>

	public class MiniProfiler

	{

		#region types

		/// <summary>
		/// Selects what TakeSample does: push a section, close one block and open the next, or
		/// close the last block and pop the section.
		/// </summary>
		internal enum SampleContext

		{

			Begin,

			Mark,

			End

		}



		/// <summary>
		/// Summed counter ticks and pass count for one marked block, over every pass through it.
		/// </summary>
		class ProfileSample

		{

			internal long  TimeSpentInBlock;

			internal int Iterations;

		}



		/// <summary>
		/// Per-thread state. LastSample is the block currently open, SampleId is the position of
		/// the latest mark in the section, and LastSampleTime is the counter value at the previous
		/// call.
		/// </summary>
		class ThreadStorage

		{

			internal ProfileSample LastSample;

			internal int SampleId;

			internal long LastSampleTime;

			

			//accessed under lock

			internal readonly SortedList Samples = new SortedList();

			

			/// <summary>
			/// Names of open sections; Mark labels its block with the top one.
			/// </summary>
			internal Stack sectionStack = new Stack();

		}



		class StaticConstructor

		{

			internal static readonly MiniProfiler Instance;



			static StaticConstructor()

			{

				Instance = new MiniProfiler();

			}

		}

		#endregion types



		#region members

		/// <summary>
		/// Maps managed thread id to that thread's ThreadStorage, so each thread keeps separate
		/// sample data.
		/// </summary>
		private SortedList threadStorageList = new SortedList();

		private StopWatch stopWatch = new StopWatch();

		#endregion members



		#region methods



		//Singleton

		private MiniProfiler()

		{

		}



		public static MiniProfiler Instance

		{

			get

			{

				return StaticConstructor.Instance;

			}

		}



		private ThreadStorage GetThreadStorage()

		{

			ThreadStorage pts = null;



			int id = Thread.CurrentThread.ManagedThreadId;

			lock (threadStorageList)

			{

				if (threadStorageList.Contains(id))

				{

					pts = (ThreadStorage)threadStorageList[id];

				}

				else

				{

					pts = new ThreadStorage();

					threadStorageList.Add(id, pts);

				}

			}

			return pts;

		}



		/// <summary>
		/// Builds the sample key: section "Parse", position 3 and description "tokens" give
		/// "Parse[03]: tokens". The two-digit position keeps the sorted keys in mark order up to 99
		/// marks.
		/// </summary>
		private string UniqueDescription(string section, int ix, string description)

		{

			return section + "[" + String.Format("{0:00}", ix) + "]: " + description;

		}



		private double ConvertToTime(long ticks)

		{

			return stopWatch.ConvertToTime(ticks);

		}



		/// <summary>

		/// Gather a sample of state at a point in time

		/// </summary>

		/// <param name="description"></param>

		/// <param name="context"></param>

		private void TakeSample(string description, SampleContext context)

		{

			ThreadStorage pts = GetThreadStorage();



			long thisSampleTime = stopWatch.QueryPerfCounter();



			// When no block is open, this delta is not used below.
			long lastSampleTime = (pts.LastSample == null) ? thisSampleTime : pts.LastSampleTime;



			switch (context)

			{

				case SampleContext.Begin:

				{

					pts.sectionStack.Push(description);

					break;

				}

				case SampleContext.Mark:

				{

					pts.SampleId++;

					// Peek needs a prior BeginSection; it throws on an empty stack.
					string thissection = (string)pts.sectionStack.Peek();

					// The same position and description on a later pass finds the existing sample,
					// so the passes add up.
					ProfileSample thisSample = (ProfileSample)pts.Samples[UniqueDescription(thissection, pts.SampleId, description)];

					if (thisSample == null)

					{

						thisSample = new ProfileSample();

						pts.Samples.Add(UniqueDescription(thissection, pts.SampleId, description), thisSample);

					}

					if (pts.LastSample != null)

					{

						// On a block's first and second close the stored time is rewritten. With
						// deltas of 5 and then 3 ticks, the time is 5 after pass one, then 3 and
						// finally 6 after pass two, so the first pass's time is replaced by a
						// second copy of the second.
						if (pts.LastSample.Iterations <= 1)

						{

							pts.LastSample.TimeSpentInBlock = (thisSampleTime - lastSampleTime) * pts.LastSample.Iterations;

						}

						pts.LastSample.TimeSpentInBlock += (thisSampleTime - lastSampleTime);

						pts.LastSample.Iterations += 1;

					}

					pts.LastSample = thisSample;



					break;

				}

				case SampleContext.End:

				{

					if (pts.LastSample != null)

					{

						if (pts.LastSample.Iterations <= 1)

						{

							pts.LastSample.TimeSpentInBlock = (thisSampleTime - lastSampleTime) * pts.LastSample.Iterations;

						}

						pts.LastSample.TimeSpentInBlock += (thisSampleTime - lastSampleTime);

						pts.LastSample.Iterations += 1;

					}



					// Clearing these lets the next BeginSection number its marks from 1 with no
					// block open.
					pts.LastSample = null;

					pts.SampleId = 0;

					pts.sectionStack.Pop();

					break;

				}

			}



			pts.LastSampleTime = thisSampleTime;

		}



		/// <summary>

		/// Initializes the section being sampled

		/// </summary>

		[Conditional("hidethis")]

		public static void BeginSection(string description)

		{

			// The Conditional attribute keeps calls to this and the other public methods only in
			// code compiled with the "hidethis" symbol defined.
			Instance.TakeSample(description, SampleContext.Begin);

		}



		/// <summary>

		/// Mark a distinct place in the section being sampled

		/// </summary>

		[Conditional("hidethis")]

		public static void Mark(string description)

		{

			Instance.TakeSample(description, SampleContext.Mark);

		}



		/// <summary>

		/// Finalize the section being sampled, must have called BeginSection first

		/// </summary>

		[Conditional("hidethis")]

		public static void EndSection()

		{

			Instance.TakeSample(String.Empty, SampleContext.End);

		}



		/// <summary>

		/// Clear profiler data

		/// </summary>

		[Conditional("hidethis")]

		public static void Reset()

		{

			MiniProfiler pf = Instance;

			lock (pf.threadStorageList)

			{

				pf.threadStorageList.Clear();

			}

		}



		/// <summary>

		/// Print out profiler data

		/// </summary>

		[Conditional("hidethis")]

		public static void Report()

		{

			TextWriterTraceListener writer = null;

			try

			{

				string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

				string fileName = documents + @"\profile.txt";



				writer = new TextWriterTraceListener(fileName);



				Trace.Listeners.Add(writer);



				Trace.WriteLine("");

				

				MiniProfiler pf = MiniProfiler.Instance;



				// Walks a copy of the thread table taken under its lock, so a thread that starts
				// profiling meanwhile cannot break the walk.
				SortedList threads;

				lock (pf.threadStorageList)

				{

					threads = (SortedList)pf.threadStorageList.Clone();

				}

				foreach (DictionaryEntry entry in threads)

				{

					ThreadStorage store = (ThreadStorage)entry.Value;



					long totaltimespentinblock = 0;

					int count = store.Samples.Count;

					foreach(DictionaryEntry de in store.Samples)

					{

						ProfileSample ps = (ProfileSample)de.Value;

						totaltimespentinblock += ps.TimeSpentInBlock;

					}



					double totalaverageelapsedtime = 0;

					int iterations = 0;



					foreach (DictionaryEntry de in store.Samples)

					{

						ProfileSample ps = (ProfileSample)de.Value;

						string teststring = (string)de.Key;



						double averageelapsedtime = (pf.ConvertToTime(ps.TimeSpentInBlock) / ps.Iterations);

						// This block's share of its thread's total ticks, printed as a percentage.
						double percenttaken = (double)ps.TimeSpentInBlock / (double)totaltimespentinblock;



						Trace.WriteLine(teststring + String.Format("[{0}]: {1:.####}ms, {2:.##%}", ps.Iterations, averageelapsedtime, percenttaken));



						// As a result, the closing line shows the last block's pass count and the
						// sum of all the per-block average times.
						iterations = ps.Iterations;

						totalaverageelapsedtime += averageelapsedtime;

					}



					Trace.WriteLine("-----------------------------------------------------");

					Trace.WriteLine(String.Format("Average iteration time[{0}] {1:.####}ms", iterations, totalaverageelapsedtime));

					Trace.WriteLine("");

				}



				Trace.Flush();

			}

			catch(Exception ex)

			{

				throw ex;

			}

			finally

			{

				// The listener is removed and closed after the flush, or after a failure, so later
				// Trace output does not go to profile.txt.
				if (writer != null)

				{

					Trace.Listeners.Remove(writer);

					writer.Close();

				}

			}

		}



		#endregion methods

	}

}
