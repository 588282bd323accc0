/*
 * Hosts the cluster master as a Windows service. The constructor enables stop and shutdown
 * notifications and sets the service name. OnStart creates a MasterManager and starts its threads,
 * while OnStop and OnShutdown stop the threads of that same manager. Each lifecycle step writes an
 * Application event-log entry through LogEvent. Errors are logged and then rethrown.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Melmedex.Rsm.Arc.Master;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Master.Service
{
    /// <summary>
    /// Service version of the Master Manager.
    /// </summary>
    public class MasterService : ServiceBase
    {
        /// <summary>
        /// Static and set only in OnStart; both stop handlers call StopThreads on this instance.
        /// </summary>
        private static MasterManager _manager;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterService"/> class.
        /// </summary>
        public MasterService()
        {
            // ServiceBase calls OnStop only when CanStop is true and OnShutdown only when
            // CanShutdown is true, so both flags are needed for the threads to be stopped.
            CanStop = true;
            CanShutdown = true;
            InitializeComponent();
            ServiceName = ApplicationConfiguration.ArcMasterServiceName;
        }

        /// <summary>
        /// Method to write EvenLog messages for the service.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        internal static void LogEvent(string message, EventLogEntryType type)
        {
            string sSource = ApplicationConfiguration.ArcMasterServiceName;
            const string sLog = "Application";

            // The first call registers the source under the Application log; later calls find it
            // and skip straight to writing.
            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }

            EventLog evt = new EventLog { Source = sSource };

            evt.WriteEntry(message, type);
        }

        protected override void OnStart(string[] args)
        {
            LogEvent("Starting Melmedex RSM Cluster Master service", EventLogEntryType.Information);
            LogService.Log(LogLevel.Info, "Starting Melmedex RSM Cluster Master service ...");

            try {
                // Passing false matches the console run without -clean in Program, which passes
                // whether that argument is present.
                _manager = new MasterManager(false);
                _manager.StartThreads();
            }
            catch (Exception e) {
                LogEvent(SystemMessage.Format("Failed to start Master Service: {0}", e.Message), EventLogEntryType.Error);

                // Rethrowing skips base.OnStart and lets the service controller see the failed
                // start.
                throw;
            }

            base.OnStart(args);
        }

        protected override void OnShutdown()
        {
            LogEvent("Shutting Down Melmedex RSM Cluster Master service", EventLogEntryType.Information);

            try
            {
                // On system shutdown this handler runs instead of OnStop, so it stops the
                // manager's threads too.
                _manager.StopThreads();
            }
            catch (Exception e)
            {
                LogEvent(SystemMessage.Format("Failed to stop Master Service: {0}", e.Message), EventLogEntryType.Error);

                throw;
            }

            base.OnShutdown();
        }

        protected override void OnStop()
        {
            LogEvent("Stopping Melmedex RSM Cluster Master service", EventLogEntryType.Information);

            try {
                _manager.StopThreads();
            }
            catch (Exception e) {
                LogEvent(SystemMessage.Format("Failed to stop Master Service: {0}", e.Message), EventLogEntryType.Error);

                throw;
            }

            base.OnStop();
        }

        /// <summary>
        /// Releases the resources used by the service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the container created in InitializeComponent is disposed here, and only on an
            // explicit Dispose.
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = ApplicationConfiguration.ArcMasterServiceName;
        }

        #endregion Designer generated code
    }
}
