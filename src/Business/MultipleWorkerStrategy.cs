namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// Caps the total number of workers at maximum and lets idle workers exit once minimum are
    /// waiting.
    /// </summary>
    public class MultipleWorkerStrategy : IWorkQueueThreadAllocationStrategy
    {
        bool lazy;
        bool singleUse;
        int minWaiting;
        int maxAlloc;

        /// <summary>
        /// Initializes a new MultipleWorkerStrategy.
        /// </summary>
        /// <param name="minimum">The number of idle worker threads to keep waiting.</param>
        /// <param name="maximum">The maximum number of worker threads allowed.</param>
        public MultipleWorkerStrategy(int minimum, int maximum)
        {
            this.lazy = true;
            this.singleUse = false;
            this.minWaiting = minimum;
            this.maxAlloc = maximum;
        }

        /// <summary>
        /// Gets or sets whether the worker thread is created as soon as possible, or if it will wait
        /// until there is work to be performed.
        /// </summary>
        public bool LazyCreation
        {
            get { return this.lazy; }
            set { this.lazy = value; }
        }

        /// <summary>
        /// Gets or sets whether the worker thread(s) will terminate after performing some work.
        /// </summary>
        public bool SingleUse
        {
            get { return this.singleUse; }
            set { this.singleUse = value; }
        }

        #region IWorkQueueThreadAllocationStrategy Members
        /// <summary>
        /// Single-use workers always exit. Otherwise a worker exits when waitingWorkers has reached
        /// minWaiting, e.g. with minimum 2, once 2 are waiting.
        /// </summary>
        public bool TerminateWorker(int waitingWorkers, int queueLength)
        {
            return (this.singleUse || (waitingWorkers >= this.minWaiting));
        }

        /// <summary>
        /// Waiting plus active must stay below maxAlloc. With maximum 4, 1 waiting and 3 active, no
        /// worker is added. Lazy mode adds one only when work is queued and none is waiting.
        /// </summary>
        public bool AllowNewWorker(int waitingWorkers, int activeWorkers, int queueLength)
        {
            if (this.lazy && queueLength == 0)
            {
                return false;
            }

            if ((waitingWorkers + activeWorkers) < this.maxAlloc)
            {
                if (this.lazy == false)
                {
                    return true;
                }
                return (waitingWorkers == 0);
            }
            return false;
        }
        #endregion
    }
}
