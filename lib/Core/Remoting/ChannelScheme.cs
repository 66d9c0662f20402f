namespace Melretro.Newsfeed.Core.Remoting
{
    /// <summary>
    /// The remoting channel a service listens on.
    /// </summary>
    public enum ChannelScheme
    {
        Tcp,
        Http
    }
}
