using System;
using System.Data.SqlClient;
using System.Threading;
using System.ServiceProcess;
using System.ComponentModel;

using Melretro.Newsfeed.Core;
using Melretro.Newsfeed.Core.Database;
using Melretro.Newsfeed.Core.Remoting;
using Melretro.Newsfeed.Service.Business;
using Melretro.Newsfeed.Service.RemotingService;

using TracerX;

namespace Melretro.Newsfeed.Service
{
    /// <summary>
    /// Windows service that brings up the configuration service, the database, remoting and the
    /// notification worker in that order on a "Main" thread. Each step is retried every 15 seconds
    /// until it succeeds or the service stops.
    /// </summary>
    public class MainService : ServiceBase
    {
        static private Logger LOG = Logger.GetLogger("MainService");
        
        /// <summary>
        /// Signalled only by OnStop. DoWait returns true as soon as it is set.
        /// </summary>
        private ManualResetEvent stopEvent;
        // Our primary worker thread that doesn't do much at this time.
        private Thread main;
        /// <summary>
        /// Set by Run and cleared by OnStop. Every startup retry loop checks it.
        /// </summary>
        private bool running = false;
        
        private System.ComponentModel.IContainer components = null;

        public MainService()
        {
            InitializeComponent();
        }

        public bool IsRunning
        {
            get { return this.running; }
        }

        /// <summary>
        /// This method will be called if we're running from a console.
        /// </summary>
        internal void RunFromConsole()
        {
            // Takes the same path as a start from the service control manager, with null
            // arguments.
            OnStart(null);
            LOG.Info("Running Service.  Press a key to exit.");
            Console.WriteLine("started...(hit key to exit)");
            Console.ReadKey();
            LOG.Info("Exiting Service.");
            OnStop();
        }

        // Thread "Startup"
        protected override void OnStart(string[] args)
        {
            LOG.Info("Starting main thread...");
            this.stopEvent = new ManualResetEvent(false);
            // Startup runs on its own thread so that OnStart returns at once, even while the
            // retries go on.
            this.main = new Thread(Run);
            this.main.Name = "Main";
            this.main.Start();
        }

        // Thread "Startup".
        protected override void OnStop()
        {
            using (LOG.InfoCall("OnStop"))
            {
                LOG.Info("Starting shutdown...");

                // Cleared first so that the retry loops in Run end after their current wait.
                this.running = false;

                try
                {
                    // For a clean shutdown set the flag that causes the workers to quit
                    // after the work queue is empty.
                    NotificationManager.Instance.Stop(false);
                    SmtpNotificationProvider.Instance.Join();
                    NotificationManager.Instance.Join();

                    // Now make sure the workers are really gone.
                    NotificationManager.Instance.Stop(true);

                }
                catch (Exception e)
                {
                    LOG.Error("Exception while waiting for worker thread termination", e);
                }

                // Tell the main thread it can exit now, then wait for it.
                // if it doesn't terminate on its own we need to kill it.
                try
                {
                    // Set wakes DoWait, and Interrupt wakes any other blocking wait on Main.
                    this.stopEvent.Set();
                    Thread.Yield();
                    this.main.Interrupt();
                    // Main can't join itself. From any other thread, Main is aborted if it has not
                    // ended within one minute.
                    if (Thread.CurrentThread != this.main)
                    {
                        if (!this.main.Join(TimeSpan.FromMinutes(1.0)))
                            this.main.Abort();
                    }
                }
                catch (Exception e)
                {
                    LOG.Error("Exception while waiting for main thread termination", e);
                }
            }
        }

        protected override void OnShutdown()
        {
            using (LOG.InfoCall("OnShutdown"))
            {
                // ServiceBase.Stop runs OnStop, so a system shutdown uses the same teardown as a
                // normal stop.
                Stop();
            }
        }

        // Thread "Main"
        protected void Run()
        {
            using (LOG.InfoCall("Run"))
            {
                this.running = true;
               
                // Starting the configuration service allows us to find out the remoting port and the
                // service connection string. Both of those settings have to be known before the remoting
                // server listening port can be started, so we do as much as we can here without those bits
                // of information.
                RemotingService.PulseConfigurationService.ServicePortChanged += new RemotingService.PulseConfigurationService.ServicePortChangedHandler(OnServicePortChanged);
                RemotingService.PulseConfigurationService.ConnectionStringChanged += new RemotingService.PulseConfigurationService.ConnectionStringChangedHandler(OnConnectionStringChanged);
                // Each startup loop breaks on success, or when DoWait reports a stop after 15 *
                // 1000 ms (15 s).
                while (this.IsRunning)
                {
                    try
                    {
                        RemotingService.PulseConfigurationService.Start(
                            ChannelScheme.Http,
                            Properties.Settings.Default.ServicePort);
                        break;
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Error starting the configuration service - will retry in 15 seconds.", e);
                    }

                    if (this.DoWait(15 * 1000))
                        break;
                }

                // Now that we have the port number, set up the databases. 
                while (this.IsRunning)
                {
                    try
                    {
                        string connectionString = Properties.Settings.Default.PulseConnectionString;

                        // An empty connection string is not logged as an error. The loop just
                        // waits and reads the setting again.
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            Melretro.Newsfeed.Core.ProcessBase.SetDbConnection(
                                new PulseConnectionString(connectionString),
                                DatabaseConnectionType.Pooled);

                            // Any exception while getting ActiveSqlConnection sends the loop to
                            // the retry wait.
                            using (SqlConnection connection = Melretro.Newsfeed.Core.ProcessBase.ActiveSqlConnection)
                            {
                            }

                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Error connecting to database - will retry in 15 seconds.", e);
                    }

                    if (this.DoWait(15 * 1000))
                        break;
                }

                // Listen for remoting requests.
                while (this.IsRunning)
                {
                    try
                    {
                        PulseRemotingService.Start(
                            ChannelScheme.Http,
                            Properties.Settings.Default.ServicePort);
                        break;
                    }
                    catch (Exception e)
                    {
                        LOG.Error("Error configuring communication - will retry in 15 seconds.", e);
                    }

                    if (this.DoWait(15 * 1000))
                        break;
                }
                // A stop during startup ends Run before the notification worker is started.
                if (!this.IsRunning)
                    return;

                // We're up and running without errors and the master database connection string is
                // valid. 

                // Start the notification thread.
                NotificationManager.Instance.Start();
               
                // Wakes every 60 s and logs pool usage only when fewer than 10 worker threads are
                // free.
                while (this.IsRunning && !this.DoWait(60 * 1000))
                {
                    int maxWorkerThreads;
                    int maxCpThreads;
                    ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCpThreads);
                    int availWorkerThreads;
                    int availCpThreads;
                    ThreadPool.GetAvailableThreads(out availWorkerThreads, out availCpThreads);
                    if (availWorkerThreads < 10)
                    {
                        LOG.DebugFormat("There are {0} of {1} work threads and {2} of {3} CP threads available.",
                            availWorkerThreads, maxWorkerThreads, availCpThreads, maxCpThreads);
                    }
                }

                // Make sure the notification worker threads are stopped as well.
                NotificationManager.Instance.Stop(true);
            }
        }

        void OnServicePortChanged(int newValue)
        {
            // Called when a new port is reported. Any exception from the restart goes to the
            // caller.
            RemotingService.PulseConfigurationService.Stop();
            RemotingService.PulseConfigurationService.Start(ChannelScheme.Http, newValue);
        }

        void OnConnectionStringChanged(PulseConnectionString newValue)
        {
            Melretro.Newsfeed.Core.ProcessBase.SetDbConnection(newValue,
                DatabaseConnectionType.Pooled);

            // A new valid connection string makes the service usable so we don't want to continue to wait to establish the
            // connection - do an explicit interrupt since WaitOne isn't interruptable.
            try
            {
                // Interrupts only a thread that is blocked. DoWait then returns false and the loop
                // retries at once.
                if (this.main.ThreadState == ThreadState.WaitSleepJoin)
                    this.main.Interrupt();
            }
            catch (Exception)
            {
                LOG.Warn("Failed to nudge main thread after changing repository connection string.");
            }
        }

        /// <summary>
        /// Waits for timeout to elapse or the service to be stopped.
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>True if the service has been stopped, False if not.</returns>
        public bool DoWait(int timeout)
        {
            try
            {
                // Returns true only when stopEvent is set.
                return this.stopEvent.WaitOne(timeout, false);
            }
            catch (ThreadInterruptedException)
            {
                // Drop this on the floor - we get out clean and the main loop spins and
                // can use the data that's available to continue.
            }

            // An interrupt counts as not stopped, so the caller retries straight away.
            return false;
        }

        #region Component Designer generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            // 
            // MainService
            // 
            this.AutoLog = false;
            this.ServiceName = "Pulse";

        }
        #endregion
    }
}
