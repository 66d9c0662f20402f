namespace Melretro.Newsfeed.Service.Business
{
    public class SingleWorkerStrategy : IWorkQueueThreadAllocationStrategy
    {
        bool lazy;
        bool terminateWorker;

        /// <summary>
        /// Initializes a new SingleWorkerStrategy.
        /// </summary>
        /// <param name="lazyCreation">Specifies whether to lazily create the thread.</param>
        /// <param name="singleUse">Specifies whether the thread will terminate after handling a queue item or not.</param>
        public SingleWorkerStrategy(bool lazyCreation, bool singleUse)
        {
            this.lazy = lazyCreation;
            this.terminateWorker = singleUse;
        }

        /// <summary>
        /// While items are queued, a reusable worker never exits. Otherwise it exits only if lazy
        /// or single-use, so an eager reusable worker waits on an empty queue.
        /// </summary>
        public bool TerminateWorker(int waitingWorkers, int queueLength)
        {
            if (queueLength > 0 && this.terminateWorker == false)
            {
                return false;
            }

            return (this.lazy || this.terminateWorker);
        }

        /// <summary>
        /// Allows one worker at most. In lazy mode, not until an item is queued.
        /// </summary>
        public bool AllowNewWorker(int waitingWorkers, int activeWorkers, int queueLength)
        {
            if (this.lazy && queueLength == 0)
            {
                return false;
            }

            return (waitingWorkers == 0 && activeWorkers == 0);
        }
    }
}
