namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// A work queue whose items are delegates
    /// </summary>
    public class DelegateWorkQueue : WorkQueue<WorkQueueDelegate>
    {
        #region constructors
        /// <summary>
        /// Create a work queue
        /// </summary>
        /// <param name="strategy">The strategy for processing items added to the work queue</param>
        public DelegateWorkQueue(IWorkQueueThreadAllocationStrategy strategy) : base(strategy)
        {

        }
        #endregion
        /// <summary>
        /// Runs the given work queue item
        /// </summary>
        /// <param name="item">the item to run</param>
        public override void run(WorkQueueDelegate item)
        {
            // DynamicInvoke is called with no arguments, so every queued delegate must take no
            // parameters. An exception it throws reaches the caller wrapped in
            // TargetInvocationException.
            item.DynamicInvoke();
        }
    }
}
