/*
 * Runs delegates in the background through one shared pool and lets callers block until they
 * finish. A Job holds an ordered list of tasks and a manual-reset event. CreateAndQueueJob or
 * QueueJob hands the job to the pool, and Callback invokes its tasks in order. Callback stops at
 * the first exception and stores it in RuntimeException, then sets the event so WaitForCompletion
 * returns. Add tasks before queuing, because Callback walks the list on a pool thread.
 */
using System;
using System.Threading;
using System.Collections;
using Sony.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
	public class AsyncJobs
	{
		public class Job
		{
			private ManualResetEvent wait;
			private ArrayList tasks;
			public Exception RuntimeException;

			public Job()
			{
				// The event starts unset, so WaitForCompletion blocks until Callback has run every
				// task or stopped at a failure.
				wait = new ManualResetEvent(false);
				tasks = new ArrayList();
			}

			public void WaitForCompletion()
			{
				if (wait == null)
					throw new Exception("Invalid wait");
				wait.WaitOne();
			}

			public void AddTask(Delegate task, object[] args)
			{
				TaskItem item = new TaskItem(task, args);
				tasks.Add(item);
			}

			internal class TaskItem
			{
				public readonly Delegate task;
				public readonly object[] args;
				public TaskItem(Delegate task, object[] args)
				{
					this.task = task;
					this.args = args;
				}
			}

			/// <summary>
			/// Re-arms the event so that a finished job can be queued again with QueueJob and
			/// waited on once more.
			/// </summary>
			internal void Reset()
			{
				wait.Reset();
			}

			internal void Set()
			{
				wait.Set();
			}

			internal ArrayList Tasks
			{
				get { return tasks; }
			}
		}

		private CustomThreadPool threadPool;

		// creation
		AsyncJobs()
		{
			threadPool = new CustomThreadPool(2);
		}

		/// <summary>
		/// Holds the single instance that is shared by all callers; the private constructor keeps
		/// other code from creating more.
		/// </summary>
		class StaticConstructor
		{
			internal static readonly AsyncJobs Instance = new AsyncJobs();
		}

		public static AsyncJobs Instance
		{
			get
			{
				return StaticConstructor.Instance;
			}
		}

		public Job CreateAndQueueJob(Delegate task, object[] args)
		{
			// create and initialize job
			Job job = new Job();
			job.AddTask(task, args);

			// queue the job
			// We queue the job using a WaitCallback, so we don't burden the sender with
			// fetching and including the info about the system call into the args
			threadPool.QueueUserWorkItem(new WaitCallback(Callback), job);
			return job;
		}

		public void QueueJob(Job job)
		{
			threadPool.QueueUserWorkItem(new WaitCallback(Callback), job);
		}

		private void Callback(object obj)
		{
			Job job = obj as Job;
			foreach (Job.TaskItem item in job.Tasks)
			{
				try
				{
					// execute the job
					item.task.DynamicInvoke(item.args);
				}
				catch (Exception e)
				{
					// RuntimeException is written before Set, so a caller returning from
					// WaitForCompletion can read it; the remaining tasks are skipped.
					job.RuntimeException = e;
					break;
				}
			}

			job.Set();
		}
	}
}
