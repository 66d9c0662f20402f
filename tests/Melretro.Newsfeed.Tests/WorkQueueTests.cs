/*
 * Checks how WorkQueue hands items to worker threads under different allocation strategies.
 * RecordingQueue logs each item and the id of the thread that ran it, and can run an action to
 * block or requeue. DelegateWorkQueue is used to test a forced stop. JoinWithin bounds every wait
 * on Join, so a worker that never finishes fails an assertion instead of hanging the run. Several
 * checks rely on short sleeps for timing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Melretro.Newsfeed.Service.Business;
using Xunit;

namespace Melretro.Newsfeed.Tests
{
    public class WorkQueueTests
    {
        /// <summary>
        /// Records each item with the thread that ran it and runs an optional action.
        /// </summary>
        private class RecordingQueue : WorkQueue<int>
        {
            /// <summary>
            /// Items also serves as the lock for both collections, because run can be called from
            /// several worker threads at once.
            /// </summary>
            public readonly List<int> Items = new List<int>();
            public readonly HashSet<int> Threads = new HashSet<int>();
            /// <summary>
            /// Called after the lock is released, so an action that blocks does not stop other
            /// workers from recording.
            /// </summary>
            public Action<RecordingQueue, int> Action;

            public RecordingQueue(IWorkQueueThreadAllocationStrategy strategy) : base(strategy)
            {
            }

            public override void run(int item)
            {
                lock (Items)
                {
                    Items.Add(item);
                    Threads.Add(Thread.CurrentThread.ManagedThreadId);
                }
                if (Action != null)
                {
                    Action(this, item);
                }
            }
        }

        private static bool JoinWithin<T>(WorkQueue<T> queue, int milliseconds)
        {
            // A background thread keeps a Join that never returns from holding the test process
            // open; Join(milliseconds) returns false on timeout.
            Thread joiner = new Thread(queue.Join);
            joiner.IsBackground = true;
            joiner.Start();
            return joiner.Join(milliseconds);
        }

        [Fact]
        public void LazySingleWorkerDrainsItemsQueuedBeforeStartThenExits()
        {
            var queue = new RecordingQueue(new SingleWorkerStrategy(true, false));
            queue.Enqueue(1);
            queue.Enqueue(2);
            // Waits 100 ms to show that nothing runs before Start.
            Thread.Sleep(100);
            Assert.Empty(queue.Items);

            queue.Start();
            Assert.True(JoinWithin(queue, 5000));
            Assert.Equal(new[] { 1, 2 }, queue.Items);
            // One thread ran both queued items.
            Assert.Single(queue.Threads);

            // The worker has exited: a new item brings up a new one.
            queue.Enqueue(3);
            // Item 3 was queued after the worker exited; the join shows it still ran.
            Assert.True(JoinWithin(queue, 5000));
            Assert.Equal(new[] { 1, 2, 3 }, queue.Items);
            Assert.True(queue.IsEmpty());
        }

        [Fact]
        public void SingleUseWorkerIsReplacedForEachItem()
        {
            var queue = new RecordingQueue(new SingleWorkerStrategy(true, true));
            for (int i = 0; i < 3; i++)
            {
                queue.Enqueue(i);
            }
            queue.Start();
            Assert.True(JoinWithin(queue, 5000));
            Assert.Equal(new[] { 0, 1, 2 }, queue.Items);
            // Three items leave three distinct thread ids, one for each item.
            Assert.Equal(3, queue.Threads.Count);
        }

        [Fact]
        public void MultipleWorkersAreCappedAtMaximumAndMinimumStayWaiting()
        {
            int busy = 0;
            int maxBusy = 0;
            var gate = new ManualResetEvent(false);
            // At least one worker and at most three.
            var strategy = new MultipleWorkerStrategy(1, 3);
            strategy.LazyCreation = false;
            var queue = new RecordingQueue(strategy);
            queue.Action = (q, item) =>
            {
                int now = Interlocked.Increment(ref busy);
                // Interlocked guards the busy count, and this lock guards maxBusy.
                lock (q.Threads)
                {
                    maxBusy = Math.Max(maxBusy, now);
                }
                // Every worker blocks here until the gate opens. Six items and a cap of three
                // should give a peak of exactly 3, with the other items left queued.
                gate.WaitOne();
                Interlocked.Decrement(ref busy);
            };
            queue.Start();
            for (int i = 0; i < 6; i++)
            {
                queue.Enqueue(i);
            }
            Thread.Sleep(300);
            Assert.Equal(3, maxBusy);
            gate.Set();

            // One idle worker stays waiting until the queue is stopped.
            Assert.False(JoinWithin(queue, 500));
            Assert.Equal(6, queue.Items.Count);
            // Graceful stop; the waiting idle worker then exits, so the following Join returns.
            queue.Stop(false);
            Assert.True(JoinWithin(queue, 5000));
        }

        [Fact]
        public void GracefulStopEndsSelfRequeueingChain()
        {
            var queue = new RecordingQueue(new SingleWorkerStrategy(false, false));
            queue.Action = (q, item) =>
            {
                Thread.Sleep(20);
                // Each item queues the next, so the chain only ends when the queue is stopped.
                q.Enqueue(item + 1);
            };
            queue.Enqueue(0);
            queue.Start();
            // At 20 ms per item, 200 ms lets several items run.
            Thread.Sleep(200);

            queue.Stop(false);
            Assert.True(JoinWithin(queue, 5000));
            int count = queue.Items.Count;
            Assert.True(count > 1);
            // After the stop, newly queued items are not run, so the count does not change.
            queue.Enqueue(100);
            Thread.Sleep(100);
            Assert.Equal(count, queue.Items.Count);
        }

        [Fact]
        public void ForcedStopInterruptsWaitingWorker()
        {
            var started = new ManualResetEvent(false);
            bool slept = false;
            var queue = new DelegateWorkQueue(new SingleWorkerStrategy(false, false));
            queue.Enqueue(() =>
            {
                started.Set();
                try
                {
                    Thread.Sleep(60000);
                    slept = true;
                }
                catch (ThreadInterruptedException)
                {
                }
            });
            queue.Start();
            // The worker is already inside the item before Stop, so the stop meets a running
            // sleep.
            Assert.True(started.WaitOne(5000));

            queue.Stop(true);
            Assert.True(JoinWithin(queue, 5000));
            // The interrupted sleep threw before slept was set.
            Assert.False(slept);
        }
    }
}
