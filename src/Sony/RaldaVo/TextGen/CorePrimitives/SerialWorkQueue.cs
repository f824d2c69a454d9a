using System;

using System.Collections.Generic;


using System.Threading;



namespace Sony.RaldaVo.TextGen.CorePrimitives

{
	/// <summary>

	/// This class encapsulates running work in queue on a thread. Work is

	/// queued with a delegate, and arguments. A work class can be given, and

	/// all pending work items of the same class can be canceled when new work

	/// is added to the queue. Cancel delegates are also supported for canceling

	/// pending work items.

	/// </summary>

	public class SerialWorkQueue : IDisposable

	{

		#region events

		/// <summary>

		/// This event fires whenever the state of the Queue has changed from busy to not

		/// busy. At this point there is no more work in the queue. 

		/// </summary>

		public event BusyStateChangeHandler BusyStateChanged;

		#endregion events



		#region types

		class QueueItem

		{

			internal readonly Delegate Work;

			internal readonly Delegate Cancel;

			internal readonly object[] Args;

			internal readonly string WorkClass;



			internal QueueItem(string workClass, Delegate work, Delegate cancel, object[] args)

			{

				this.WorkClass = workClass;

				this.Work = work;

				this.Cancel = cancel;

				this.Args = args;

			}

		}



		/// <summary>

		/// Signature for event handler

		/// </summary>

		public delegate void BusyStateChangeHandler(bool busy);



		#endregion types



		#region methods



		/// <summary>

		/// create a private execution thread and a event to signal new work

		/// </summary>

		public SerialWorkQueue()

		{

			// This one background thread runs all work in queue order, so items never overlap, and
			// it does not keep the process alive.
			thread = new Thread(Run);

			thread.IsBackground = true;

			// Its count tracks queued items plus shutdown pokes. Every removal without a run must
			// call RemoveCount to keep the two in step.
			workWaiting = new Semaphore(0);

			thread.Start();

		}



		/// <summary>

		/// Shutdown all threads and empty all work.

		/// </summary>

		public void Dispose()

		{

			if (thread != null)

			{

				// Interrupt ends Run through ThreadInterruptedException while it waits, or while
				// queued work is blocked inside a wait.
				thread.Interrupt();

				thread = null;

			}

		}



		/// <summary>

		/// Shutdown all threads and empty all work.

		/// </summary>

		public void ShutDown()

		{

			lock (listQueue)

			{

				int count = listQueue.Count;

				// Iterating backwards keeps the remaining indexes valid through each RemoveAt.
				for (int i = count - 1; i >= 0; i--)

				{

					if (listQueue[i].Cancel != null)

					{

						// Cancel delegates run on the caller's thread while the queue lock is
						// held, so they must not queue work from another thread and wait on it.
						listQueue[i].Cancel.DynamicInvoke(listQueue[i].Args);

					}

					listQueue.RemoveAt(i);

					workWaiting.RemoveCount();

				}

				//set the shutdown flag under lock so we don't miss items being added.

				shutdown = true;

			}

			//this is a 'poke' to let the thread awaken and shut down.

			//when it finishes it, will go into unsignalled state and exit.

			workWaiting.Release();

		}



		/// <summary>

		/// Queue work item to run on a private execution thread

		/// </summary>

		/// <param name="workClass">a work class that is associated with this work item</param>

		/// <param name="cancelPendingWorkClassItems">cancel all pending items of the same queue class</param>

		/// <param name="work">the work item method delegate</param>

		/// <param name="cancel">the cancel work item method delegate (optional)</param>

		/// <param name="args">optional parameters for the work and cancel method</param>

		public void QueueWorkItem(string workClass, 

            bool cancelPendingWorkClassItems, Delegate work, 

            Delegate cancel, object[] args)

		{

			QueueItem item = new QueueItem(workClass, work, cancel, args);

			int count = 0;

			lock (listQueue)

			{

				// Taken before cancellations, so BusyStateChanged(true) fires only when the queue
				// was empty on entry.
				count = listQueue.Count;

				if (cancelPendingWorkClassItems)

				{

					int length = listQueue.Count;

					for (int i = length - 1; i >= 0; i--)

					{

						if (listQueue[i].WorkClass == workClass)

						{

							if (listQueue[i].Cancel != null)

							{

								listQueue[i].Cancel.DynamicInvoke(listQueue[i].Args);

							}

							listQueue.RemoveAt(i);

							workWaiting.RemoveCount();

						}

					}

				}

				listQueue.Add(item);

			}

			// Raised outside the lock on the caller's thread. The false notification comes from
			// the worker thread.
			if ((count == 0) && (BusyStateChanged != null))

			{

				BusyStateChanged(true);

			}

			// Released after the item is in the list, so a woken worker always finds it.
			workWaiting.Release();

		}



		#endregion methods



		#region members

		private List<QueueItem> listQueue = new List<QueueItem>();

		private Thread thread;

		private Semaphore workWaiting;

		private bool working;

		private bool shutdown;

		#endregion members



		/// <summary>

		/// internal thread process

		/// </summary>

		private void Run()

		{

			try

			{

				while (true)

				{

					workWaiting.Wait();



					QueueItem item = null;

					bool save = false;



					lock (listQueue)

					{

						if (listQueue.Count > 0)

						{

							item = listQueue[0];

							listQueue.RemoveAt(0);

						}

						// Shutdown is read together with the dequeue, so an item taken here is
						// dropped when shutdown is set.
						save = shutdown;

					}



					if (save)

					{

						break;

					}



					if (item != null)

					{

						working = true;

						// An exception from the work is wrapped in TargetInvocationException; the
						// item is dropped and later items still run. An interruption from Dispose
						// still ends the worker thread.
						try
						{
							item.Work.DynamicInvoke(item.Args);
						}
						catch (System.Reflection.TargetInvocationException ex)
						{
							if (ex.InnerException is ThreadInterruptedException)
							{
								throw ex.InnerException;
							}
						}

						working = false;



						//Count how much work is left to do for busy state

						int count = 0;

						lock (listQueue)

						{

							count = listQueue.Count;

						}



						if (count == 0)

						{

							if (BusyStateChanged != null)

							{

								BusyStateChanged(false);

							}

						}

					}

				}

			}

			catch (ThreadInterruptedException)

			{

				// Reports not-busy when Dispose stops the thread, even with items still queued.
				if (BusyStateChanged != null)

				{

					BusyStateChanged(false);

				}

			}

		}

	}

}
