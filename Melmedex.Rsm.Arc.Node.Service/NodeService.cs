/*
 * Runs the cluster node as a Windows service. OnStart creates a NodeManager and starts its
 * threads, and OnStop or OnShutdown stop them. Each step writes an entry to the Application event
 * log through LogEvent. The manager lives in a static field that only OnStart assigns, so the stop
 * paths depend on a successful start. Failures while starting or stopping are logged to the event
 * log and then rethrown.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Node.Service
{
    public class NodeService : ServiceBase
    {
        /// <summary>
        /// Assigned only in OnStart and read by OnStop and OnShutdown; it stays null if
        /// construction in OnStart throws.
        /// </summary>
        static NodeManager _manager;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public NodeService()
        {
            // These flags let the service controller call OnStop and OnShutdown; without them
            // those overrides would not be invoked.
            CanStop = true;
            CanShutdown = true;

            InitializeComponent();
            // Must match the ServiceName that NodeServiceInstaller registers, because both read
            // ApplicationConfiguration.ArcNodeServiceName.
            ServiceName = ApplicationConfiguration.ArcNodeServiceName;
        }

        /// <summary>
        /// Entries go to the Application log under a source named after the service. The source is
        /// created on first use, so the first call needs rights to register it.
        /// </summary>
        internal static void LogEvent(string message, EventLogEntryType type)
        {
            var serviceName = ApplicationConfiguration.ArcNodeServiceName;
            var logName = "Application";
            if (!EventLog.SourceExists(serviceName))
            {
                EventLog.CreateEventSource(serviceName, logName);
            }
            var log = new EventLog { Source = serviceName };
            log.WriteEntry(message, type);
        }

        protected override void OnStart(string[] args)
        {
            LogEvent("Starting Melmedex RSM Cluster Node service", EventLogEntryType.Information);
            LogService.Log(LogLevel.Info, string.Format("Starting Melmedex RSM Cluster Node service ..."));
            try
            {
                // The service path always passes false, while console mode in Program passes true
                // only when -clean appears among its arguments.
                _manager = new NodeManager(false);
                _manager.StartThreads();
            }
            catch (Exception ex)
            {
                LogEvent(SystemMessage.Format("Failed to start Node Service: {0}", ex.Message), EventLogEntryType.Error);
                // Rethrowing lets ServiceBase report the start as failed instead of leaving the
                // service running without started threads.
                throw;
            }
            
            // Reached only when the manager's threads started without an exception.
            base.OnStart(args);
        }

        protected override void OnShutdown()
        {
            LogEvent("Shutting Down Melmedex RSM Cluster Node service", EventLogEntryType.Information);

            try
            {
                // Shutdown and stop share the same StopThreads call on the manager created in
                // OnStart.
                _manager.StopThreads();
            }
            catch (Exception ex)
            {
                LogEvent(SystemMessage.Format("Failed to stop Node Service: {0}", ex.Message), EventLogEntryType.Error);
                throw;
            }

            base.OnShutdown();
        }

        protected override void OnStop()
        {
            LogEvent("Stopping Melmedex RSM Cluster Node service", EventLogEntryType.Information);
            try
            {
                _manager.StopThreads();
            }
            catch (Exception ex)
            {
                LogEvent(SystemMessage.Format("Failed to stop Node Service: {0}", ex.Message), EventLogEntryType.Error);
                throw;
            }
            
            base.OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = ApplicationConfiguration.ArcNodeServiceName;
        }
        #endregion
    }
}
