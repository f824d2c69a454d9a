/*
 * Runs delegates one at a time, in queue order, on a single background thread and reports when the
 * queue goes from idle to busy and back. Callers queue items under a work class name and can drop
 * pending items of the same class first, each dropped item's cancel delegate running with its
 * arguments. Each item added is matched by one workWaiting.Release and each item removed without
 * running by one RemoveCount, keeping the semaphore's count in step with the list. ShutDown
 * cancels everything pending and stops the worker, while Dispose interrupts it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CalsaVel.RaldaVo.TextGen.CorePrimitives
{
    public class SerialWorkQueue : IDisposable
    {
        /// <summary>
        /// Work and Cancel are called with DynamicInvoke on the same Args, so both delegates must
        /// accept those arguments.
        /// </summary>
        private class QueueItem 
        {
            internal readonly Delegate Work;
            internal readonly Delegate Cancel;
            internal readonly object[] Args;
            internal readonly string WorkClass;

            internal QueueItem(string workClass, Delegate work, Delegate cancel, object[] args)
            {
                WorkClass = workClass;
                Work = work;
                Cancel = cancel;
                Args = args;
            }
        }

        List<QueueItem> listQueue = new List<QueueItem>();

        private Thread thread;
        /// <summary>
        /// Counts pending items for the worker; it starts at zero so the worker blocks until work
        /// is queued.
        /// </summary>
        private Semaphore workWaiting;
        private bool shutdown = false;

        public SerialWorkQueue()
        {
            thread = new Thread(new ThreadStart(Run));
            // A background thread does not keep the process alive at exit.
            thread.IsBackground = true;

            workWaiting = new Semaphore(0);
            thread.Start();
        }

        public void Dispose()
        {
            if (thread != null)
            {
                // Interrupt raises ThreadInterruptedException in the worker when it next blocks,
                // which ends Run after a final BusyStateChanged(false); Dispose does not wait for
                // the thread.
                thread.Interrupt();
                thread = null;
            }
        }

        public void ShutDown()
        {
            lock (listQueue)
            {
                int count = listQueue.Count;
                // Pending items are cancelled newest first, under the lock, so the worker cannot
                // take one midway.
                for (int i = count - 1; i >= 0; i--)
                {
                    if (listQueue[i].Cancel != null)
                        listQueue[i].Cancel.DynamicInvoke(listQueue[i].Args);
                        
                    listQueue.RemoveAt(i);
                    workWaiting.RemoveCount();
                }
                shutdown = true;
            }
            // One release wakes the worker, which sees shutdown set and leaves Run without raising
            // BusyStateChanged.
            workWaiting.Release();
        }



        public delegate void BusyStateChangeHandler(bool busy);

        public event BusyStateChangeHandler BusyStateChanged;

        /// <summary>
        /// The busy event fires on the calling thread only when the list was empty before this
        /// call; the count is taken before same-class items are dropped, so replacing pending work
        /// does not raise it again.
        /// </summary>
        public void QueueWorkItem(string workClass, bool cancelPendingWorkClassItems, Delegate work, Delegate cancel, object[] args)
        {
            QueueItem qi = new QueueItem(workClass, work, cancel, args);
            
            int count = 0;
            lock (listQueue)
            {
                count = listQueue.Count;

                if (cancelPendingWorkClassItems)
                {
                    int ccnt = listQueue.Count;
                    // Cancel delegates run under the lock on the caller's thread, newest first,
                    // and only for items not yet taken by the worker.
                    for (int ix = ccnt-1; ix >= 0; ix--)
                    {
                        if (listQueue[ix].WorkClass == workClass)
                        {
                            if (listQueue[ix].Cancel != null)
                                listQueue[ix].Cancel.DynamicInvoke(listQueue[ix].Args);
                            
                            listQueue.RemoveAt(ix);
                            workWaiting.RemoveCount();
                        }
                    }
                }
                listQueue.Add(qi);
            }

            if ( count == 0 && BusyStateChanged != null)
                BusyStateChanged(true);

            workWaiting.Release();
        }

        /// <summary>
        /// BusyStateChanged(false) fires on the worker thread after an item finishes and the list
        /// is empty, so handlers may run on a thread other than the one that queued.
        /// </summary>
        private void Run()
        {
            try
            {
                while (true)
                {
                    workWaiting.Wait();

                    QueueItem work = null;
                    
                    bool _shutdown = false;
                    
                    lock (listQueue)
                    {
                        if (listQueue.Count > 0)
                        {
                            work = listQueue[0];
                            listQueue.RemoveAt(0);
                        }
                        _shutdown = shutdown;
                    }

                    // Shutdown is checked after taking an item, so an item taken at that moment is
                    // left unrun.
                    if (_shutdown)
                        break;

                    if (work != null)
                    {
                        // A work delegate that throws is dropped and the queue goes on; an
                        // interruption from Dispose still ends the thread.
                        try
                        {
                            work.Work.DynamicInvoke(work.Args);
                        }
                        catch (System.Reflection.TargetInvocationException e)
                        {
                            // DynamicInvoke wraps a delegate's exception in
                            // TargetInvocationException; unwrapping the interrupt lets the outer
                            // catch end the thread.
                            if (e.InnerException is System.Threading.ThreadInterruptedException)
                                throw e.InnerException;
                        }
                        int count = 0;
                        lock (listQueue)
                        {
                            count = listQueue.Count;
                        }
                        if (count == 0)
                        {
                            if (BusyStateChanged != null)
                                BusyStateChanged(false);
                        }
                    }
                }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                if (BusyStateChanged != null)
                    BusyStateChanged(false);
            }
        }
    }
}
