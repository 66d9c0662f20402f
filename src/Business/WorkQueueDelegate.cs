namespace Melretro.Newsfeed.Service.Business
{
    /// <summary>
    /// An item of a DelegateWorkQueue.
    /// </summary>
    public delegate void WorkQueueDelegate();
}
