namespace Melretro.Newsfeed.Shared.Interface
{
    /// <summary>Remoting entry point of an application registered with the service.</summary>
    public interface IApplicationExec
    {
        /// <summary>Runs the named function of the application with the given arguments.</summary>
        object Execute(object context, string function, params object[] args);
    }
}
