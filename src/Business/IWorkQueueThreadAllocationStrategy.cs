namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// Decides when a WorkQueue creates a worker thread and when a worker ends.
    /// </summary>
    public interface IWorkQueueThreadAllocationStrategy
    {
        /// <summary>
        /// Asked by a worker after each item and before it waits on an empty queue; waitingWorkers
        /// counts the other workers that wait for items.
        /// </summary>
        bool TerminateWorker(int waitingWorkers, int queueLength);

        /// <summary>
        /// Asked by the queue at Start, after an Enqueue that finds no waiting worker, and when a
        /// worker ends with items left.
        /// </summary>
        bool AllowNewWorker(int waitingWorkers, int activeWorkers, int queueLength);
    }
}
