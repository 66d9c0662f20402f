/*
 * Entry point. Configures TracerX logging from an XML file next to the executable, then runs
 * MainService. Environment.UserInteractive decides whether it runs from the console or under the
 * service controller.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Threading;

namespace Melretro.Newsfeed.Service
{
    /// <summary>
    /// Program
    /// </summary>
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.InheritanceDemand, Name = "FullTrust")]
    static class Program
    {
        static void Main()
        {
            bool isInteractive = Environment.UserInteractive;

            // Any failure in logging setup is swallowed, so the service still runs even without
            // the intended log configuration.
            try
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string exeDir = String.Empty;

                if (null != executingAssembly)
                {
                    // The directory comes from the assembly location. When that is empty, it falls
                    // back to the path in the first command-line argument.
                    exeDir = Path.GetDirectoryName(executingAssembly.Location);
                }

                if (string.IsNullOrEmpty(exeDir))
                {
                    string[] args = Environment.GetCommandLineArgs();
                    if (args.Length > 0)
                    {
                        exeDir = Path.GetDirectoryName(args[0]);
                    }
                }

                TracerX.Logger.Xml.Configure(
                    Path.Combine(exeDir, "Melretro.Newsfeed.Service.TracerX.xml"));
                TracerX.Logger.FileLogging.Directory = "%EXEDIR%\\Logs";
                TracerX.Logger.FileLogging.Name = "NewsService.tx1";

                // Named before logging starts, so log lines from this thread carry a thread name.
                if (null == Thread.CurrentThread.Name)
                {
                    Thread.CurrentThread.Name = "Startup";
                }

                TracerX.Logger.FileLogging.Open();

                // A service has no console, so console tracing is switched off. When run
                // interactively, console tracing is turned on at the file's level, but only if the
                // configuration left it off.
                if (!isInteractive)
                {
                    TracerX.Logger.Root.ConsoleTraceLevel = TracerX.TraceLevel.Off;
                }
                else if (TracerX.Logger.Root.ConsoleTraceLevel == TracerX.TraceLevel.Off)
                {
                    // Create a special format for the console
                    TracerX.Logger.ConsoleLogging.FormatString = "{time:HH:mm:ss} {level} {thname} {logger}+{method} {ind}{msg}";
                    TracerX.Logger.Root.ConsoleTraceLevel = TracerX.Logger.Current.FileTraceLevel;
                }
            }
            catch (Exception)
            {
            }

            // Disposed after either mode returns. RunFromConsole returns after a key press and
            // OnStop.
            using (MainService Service = new MainService())
            {
                if (isInteractive)
                {
                    Service.RunFromConsole();
                }
                else
                {
                    // Run the service.
                    ServiceBase.Run(Service);
                }
                
            }
        }
    }
}
