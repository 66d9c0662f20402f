using System;
using System.Collections.Generic;
using System.Threading;

using TracerX;

namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// A queue of items run one at a time by each of its background worker threads. The strategy
    /// decides when workers are created and when they end. Items may be queued before Start and
    /// from inside run.
    /// </summary>
    public abstract class WorkQueue<T>
    {
        private static readonly Logger Log = Logger.GetLogger("WorkQueue");

        private readonly IWorkQueueThreadAllocationStrategy strategy;
        private readonly Queue<T> queue = new Queue<T>();
        private readonly List<Thread> workers = new List<Thread>();
        /// <summary>
        /// Guards every field below and is the monitor idle workers wait on.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Workers blocked waiting for items, and how many of them were pulsed but are not awake
        /// yet: only the difference counts as idle.
        /// </summary>
        private int waiting;
        private int signalled;
        private int running;
        private bool started;
        private bool stopping;
        private bool interrupted;

        /// <summary>
        /// Creates no thread: workers appear in Start, or later as the strategy allows.
        /// </summary>
        protected WorkQueue(IWorkQueueThreadAllocationStrategy strategy)
        {
            this.strategy = strategy;
        }

        /// <summary>
        /// Runs one item on a worker thread.
        /// </summary>
        public abstract void run(T item);

        public virtual void Start()
        {
            lock (sync)
            {
                started = true;
                AddWorkers();
            }
        }

        /// <summary>
        /// Takes no new items from now on. Without force the workers end once the queue is empty
        /// and sleeping workers are interrupted; with force the queued items are dropped and the
        /// workers are interrupted. Does not wait:
        /// Join does.
        /// </summary>
        public virtual void Stop(bool force)
        {
            Thread[] threads = null;
            lock (sync)
            {
                stopping = true;
                if (force)
                {
                    queue.Clear();
                    if (!interrupted)
                    {
                        interrupted = true;
                        threads = workers.ToArray();
                    }
                }
                else
                {
                    // A worker asleep inside its item (NotificationManager's 60 s wait) is woken,
                    // so that Join returns without waiting out the sleep.
                    threads = workers.FindAll(t => (t.ThreadState & ThreadState.WaitSleepJoin) != 0).ToArray();
                }
                Monitor.PulseAll(sync);
            }
            if (threads != null)
            {
                foreach (Thread thread in threads)
                {
                    if (thread != Thread.CurrentThread)
                    {
                        thread.Interrupt();
                    }
                }
            }
        }

        /// <summary>
        /// Waits until every worker of this queue has ended.
        /// </summary>
        public void Join()
        {
            while (true)
            {
                Thread thread;
                lock (sync)
                {
                    thread = workers.Find(t => t != Thread.CurrentThread);
                }
                if (thread == null)
                {
                    return;
                }
                thread.Join();
            }
        }

        /// <summary>
        /// Queues an item; ignored once Stop was called.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (sync)
            {
                if (stopping)
                {
                    return;
                }
                queue.Enqueue(item);
                if (waiting > signalled)
                {
                    signalled++;
                    Monitor.Pulse(sync);
                }
                else
                {
                    AddWorkers();
                }
            }
        }

        /// <summary>
        /// True when no item is queued or running.
        /// </summary>
        public bool IsEmpty()
        {
            lock (sync)
            {
                return queue.Count == 0 && running == 0;
            }
        }

        // Called under sync. Each new thread counts as active at once.
        private void AddWorkers()
        {
            if (!started || stopping)
            {
                return;
            }
            while (strategy.AllowNewWorker(waiting - signalled, workers.Count - (waiting - signalled), queue.Count))
            {
                Thread thread = new Thread(Work);
                thread.IsBackground = true;
                thread.Name = GetType().Name + " worker";
                workers.Add(thread);
                thread.Start();
            }
        }

        private void Work()
        {
            bool ran = false;
            try
            {
                while (true)
                {
                    T item;
                    lock (sync)
                    {
                        // The strategy is asked after each item and before waiting on an empty
                        // queue, not before a new worker's first item.
                        bool afterItem = ran;
                        if (ran)
                        {
                            running--;
                            ran = false;
                        }
                        while (true)
                        {
                            if (stopping && queue.Count == 0)
                            {
                                return;
                            }
                            if ((afterItem || queue.Count == 0) && strategy.TerminateWorker(waiting - signalled, queue.Count))
                            {
                                return;
                            }
                            afterItem = false;
                            if (queue.Count > 0)
                            {
                                break;
                            }
                            waiting++;
                            try
                            {
                                Monitor.Wait(sync);
                            }
                            finally
                            {
                                waiting--;
                                if (signalled > 0)
                                {
                                    signalled--;
                                }
                            }
                        }
                        item = queue.Dequeue();
                        running++;
                        ran = true;
                    }

                    try
                    {
                        run(item);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception running a work queue item: ", e);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Stop(true) interrupted the wait.
            }
            finally
            {
                lock (sync)
                {
                    if (ran)
                    {
                        running--;
                    }
                    workers.Remove(Thread.CurrentThread);
                    if (queue.Count > 0)
                    {
                        AddWorkers();
                    }
                }
            }
        }
    }
}
