using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace ExSignService
{
    public class Service1 : ServiceBase
    {
        SyncJob job;
        private System.Threading.Timer stateTimer;
        private TimerCallback timerDelegate;
        private const string APPREG = @"SOFTWARE\ExSign";
        private const int INTERVAL = 30000; // Interval is 30 seconds
        private IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // First sync fires one second after start, then every INTERVAL milliseconds, 30
                // seconds apart.
                job = new SyncJob();

                // Create a TimerCallback delegate for the sync job
                timerDelegate = new TimerCallback(job.DoSync);

                // Create a timer that runs the sync job every INTERVAL milliseconds
                stateTimer = new System.Threading.Timer(timerDelegate, null, 1000, INTERVAL);
            }
            catch
            {
            }

        }

        protected override void OnStop()
        {

            // Disposing stops future callbacks; a sync already in progress may still complete.
            stateTimer.Dispose();
           

        }

        /// <summary>
        /// A due time and period of -1 stop the timer, so no sync runs while paused.
        /// </summary>
        protected override void OnPause()
        {
            // Stop the timer when the service is paused
            

            stateTimer.Change(-1,-1);

        }

        /// <summary>
        /// Restores the original schedule: one sync after a second, then every 30 seconds.
        /// </summary>
        protected override void OnContinue()
        {
            // Start the job...
            

            stateTimer.Change(1000, INTERVAL);

        }


        /// <summary>
        /// Failures writing to the Application log are swallowed.
        /// </summary>
        private void LogEvent(string logMessage, EventLogEntryType entryType)
        {
            try
            {
                EventLog objLog = new EventLog();
                objLog.Source = ServiceName;
                objLog.Log = "Application";
                objLog.WriteEntry(logMessage, entryType);
                objLog.Dispose();
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "ExSignService";
            CanPauseAndContinue = true;
        }
    }
}
