/*
 * Collects timing samples per thread between named marks and writes a summary report to a text
 * file. Each thread gets its own ThreadStorage in a shared list guarded by a lock. BeginSection
 * pushes a section name, and each Mark charges the interval since the previous mark to the
 * previous sample before opening a new sample. EndSection closes the last interval and pops the
 * section. Report sums each thread's samples and prints the average time per iteration and each
 * sample's share of the total. Every public entry point is marked Conditional, so calls to them
 * are compiled away unless the caller defines the symbol hidethis.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Threading;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class MiniProfiler
	{
		internal enum SampleContext
		{
			Begin,
			Mark,
			End,
		}

		/// <summary>
		/// Keyed by managed thread id. Only the list itself is locked; each ThreadStorage is then
		/// used by its own thread.
		/// </summary>
		private SortedList threadStorageList = new SortedList();
		private StopWatch stopWatch = new StopWatch();

		class StaticConstructor
		{
			internal static readonly MiniProfiler Instance = new MiniProfiler();
		}

		private class ThreadStorage
		{
			internal ProfileSample LastSample;
			internal int SampleId;
			internal long LastSampleTime;
			internal readonly SortedList Samples = new SortedList();
			/// <summary>
			/// Mark and EndSection need an earlier BeginSection on the same thread; on an empty
			/// stack, Peek and Pop throw.
			/// </summary>
			internal Stack sectionStack = new Stack();
		}

		private class ProfileSample
		{
			internal long TimeSpentInBlock;
			internal int Iterations;
		}

		MiniProfiler()
		{
		}

		public static MiniProfiler Instance
		{
			get { return StaticConstructor.Instance; }
		}

		private ThreadStorage GetThreadStorage()
		{
			MiniProfiler.ThreadStorage record = null;
			int threadId = Thread.CurrentThread.ManagedThreadId;
			lock (threadStorageList)
			{
				if (threadStorageList.Contains(threadId))
				{
					record = (MiniProfiler.ThreadStorage)threadStorageList[threadId];
				}
				else
				{
					record = new MiniProfiler.ThreadStorage();
					threadStorageList.Add(threadId, record);
				}
			}
			return record;
		}

		/// <summary>
		/// Section "Draw", index 3 and description "fill" give "Draw[03]: fill". The two-digit
		/// padding keeps up to 99 marks in sequence order within a section of the sorted list.
		/// </summary>
		private string UniqueDescription(string section, int ix, string description)
		{
			return section + "[" + String.Format("{0:00}", ix) + "]: " + description;
		}

		private double ConvertToTime(long ticks)
		{
			return stopWatch.ConvertToTime(ticks);
		}

		private void TakeSample(string description, SampleContext context)
		{
			ThreadStorage record = GetThreadStorage();
			long thisSampleTime = (long) stopWatch.QueryPerfCounter();
			// With no open sample, the interval comes out as zero.
			long lastSampleTime = record.LastSample != null ? record.LastSampleTime : thisSampleTime;

			switch(context)
			{
				case SampleContext.Begin: // BeginSection()
					record.sectionStack.Push(description);
					break;

				case SampleContext.Mark: // Mark()
					// SampleId counts the marks in the current section and restarts at EndSection,
					// so the same Mark on each pass lands in the same sample and its iterations
					// add up.
					record.SampleId++;
					string section = (string)record.sectionStack.Peek();
					ProfileSample newSampleBlock = (ProfileSample)record.Samples[UniqueDescription(section, record.SampleId, description)];
					if (newSampleBlock == null)
					{
						// we have to create a new Sample
						newSampleBlock = new ProfileSample();
						record.Samples.Add(UniqueDescription(section, record.SampleId, description), newSampleBlock);
					}

					// if LastSample is NULL, this will be the first sample in the profiling block
					if (record.LastSample != null)
					{
						if (record.LastSample.Iterations <= 1)
							record.LastSample.TimeSpentInBlock = (thisSampleTime - lastSampleTime) * record.LastSample.Iterations;
						record.LastSample.TimeSpentInBlock += (thisSampleTime - lastSampleTime);
						record.LastSample.Iterations++;
					}
					record.LastSample = newSampleBlock;
					break;

				case SampleContext.End: // EndSection()
					if (record.LastSample != null)
					{
						if (record.LastSample.Iterations <= 1)
							record.LastSample.TimeSpentInBlock = (thisSampleTime - lastSampleTime) * record.LastSample.Iterations;
						record.LastSample.TimeSpentInBlock += (thisSampleTime - lastSampleTime);
						record.LastSample.Iterations++;
					}
					// Clearing LastSample means the time between EndSection and the next section's
					// first Mark is charged to no sample.
					record.LastSample = null;
					record.SampleId = 0;
					record.sectionStack.Pop();
					break;
			}
			record.LastSampleTime = thisSampleTime;
		}

		/// <summary>
		/// Begins a new Sampling Block
		/// </summary>
		[Conditional("hidethis")]
		public static void BeginSection(string description)
		{
			Instance.TakeSample(description, SampleContext.Begin);
		}

		/// <summary>
		/// Takes a new sample within a profile block
		/// </summary>
		/// <param name="description"></param>
		[Conditional("hidethis")]
		public static void Mark(string description)
		{
			Instance.TakeSample(description, SampleContext.Mark);
		}

		/// <summary>
		/// Ends a profile block
		/// </summary>
		[Conditional("hidethis")]
		public static void EndSection()
		{
			Instance.TakeSample(String.Empty, SampleContext.End);
		}

		/// <summary>
		/// Resets the module to be ready to receive additional samples.
		/// </summary>
		[Conditional("hidethis")]
		public static void Reset()
		{
			MiniProfiler singleton = Instance;
			lock (singleton.threadStorageList)
			{
				// Drops every thread's storage, including open section stacks. A thread still
				// inside a section then gets fresh storage with an empty stack.
				singleton.threadStorageList.Clear();
			}
		}

		[Conditional("hidethis")]
		public static void Report()
		{
			TextWriterTraceListener traceFile = null;
			try
			{
				// Output is routed to profile.txt in the user's documents folder through a Trace
				// listener, which is removed and closed afterwards, also when the report fails.
				string fileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
					"\\profile.txt";
				traceFile = new TextWriterTraceListener(fileName);

				Trace.Listeners.Add(traceFile);
				Trace.WriteLine("");

				MiniProfiler singleton = Instance;
				// A copy taken under the lock, so threads that start profiling meanwhile cannot
				// break the walk.
				SortedList threads;
				lock (singleton.threadStorageList)
				{
					threads = (SortedList)singleton.threadStorageList.Clone();
				}
				foreach (DictionaryEntry record in threads)
				{
					MiniProfiler.ThreadStorage threadRecord = (MiniProfiler.ThreadStorage)record.Value;

					// Add all sample times to get the total time of the profile block
					int sampleLength = threadRecord.Samples.Count;
					long allTicks = 0;
					foreach (DictionaryEntry entry in threadRecord.Samples)
					{
						MiniProfiler.ProfileSample sample = entry.Value as MiniProfiler.ProfileSample;
						allTicks += sample.TimeSpentInBlock;
					}
					double allMs = 0;

					// Now go through all samples
					int numIterations = 0;
					foreach (DictionaryEntry entry in threadRecord.Samples)
					{
						MiniProfiler.ProfileSample sample = entry.Value as MiniProfiler.ProfileSample;
						string description = (string)entry.Key;
						// The average time per iteration; for example, 30 units over 3 iterations
						// gives 10.
						double timeMs = singleton.ConvertToTime(sample.TimeSpentInBlock) / sample.Iterations;
						// Each sample's share of all ticks recorded on its thread.
						double totalPercent = ((double) sample.TimeSpentInBlock / (double) allTicks);
						Trace.WriteLine(description + String.Format("[{0}]: {1:.####}ms, {2:.##%}", sample.Iterations, timeMs, totalPercent));
						// numIterations ends as the count of the last sample in key order. Because
						// allMs adds up the per-iteration averages, the footer gives the time of
						// one pass through all marks.
						numIterations = sample.Iterations;
						allMs += timeMs;
					}
					Trace.WriteLine("-----------------------------------------------------");
					Trace.WriteLine(String.Format("Average iteration time[{0}] {1:.####}ms", numIterations, allMs));
					Trace.WriteLine("");
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (traceFile != null)
				{
					Trace.Listeners.Remove(traceFile);
					traceFile.Close();
				}
			}
		}
	}
}
