using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using Melmedex.Rsm.Utilities;

// Used for assembly resolution.
using System;

namespace Melmedex.Rsm.Arc.Master.Service
{
    /// <summary>
    /// Installation utility for the master service.
    /// </summary>
    [RunInstaller(true)]
    public class MasterServiceInstaller : Installer
    {
        /// <summary>
        /// Runs before any instance member, so the resolver is attached before the constructor
        /// touches types from other RSM assemblies.
        /// </summary>
        static MasterServiceInstaller()
        {
            // This code needs to be run in the static constructor
            // because it uses types from other RSM assemblies,
            // which might not be found if the custom action
            // is being executed under msiexec.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Core.AssemblyResolver.LoadFromRsmFolder);
            // Routes unhandled exceptions in the installer's domain to the shared handler, which
            // matters when hosted by msiexec.
            AppDomain.CurrentDomain.UnhandledException += Core.Utilities.CurrentDomain_UnhandledException;
        }

        #region Private fields

        private readonly WindowsFirewallHelper _windowsFirewallHelper;

        private System.ComponentModel.IContainer components;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MasterServiceInstaller"/> class.
        /// </summary>
        public MasterServiceInstaller()
        {
            InitializeComponent();

            ServiceInstaller si = new ServiceInstaller();
            ServiceProcessInstaller spi = new ServiceProcessInstaller();

            si.ServiceName = ApplicationConfiguration.ArcMasterServiceName;
            si.DisplayName = "Melmedex RSM Cluster Master Service " + ApplicationConfiguration.GetProductDisplayVersion();
            si.Description = "Melmedex RSM Cluster Master Service.  Acts as a simple cluster head node";
            si.StartType = ServiceStartMode.Automatic;
            // The service is started only after the workstation and TCP/IP services, since it
            // needs networking to serve nodes.
            si.ServicesDependedOn = new[] { "lanmanworkstation", "Tcpip" };
            Installers.Add(si);

            // Configure the service to run under the local system.
            spi.Account = ServiceAccount.LocalSystem;
            // Username and Password must stay null for LocalSystem; setting them would make the
            // installer prompt for credentials.
            spi.Username = null;
            spi.Password = null;
            Installers.Add(spi);

            // Also prepare to unblock both master and node with the Windows Firewall
            _windowsFirewallHelper = new WindowsFirewallHelper(this);
        }

        /// <summary>
        /// The firewall rules are added before base.Install, so they exist even if later steps in
        /// the base install roll back.
        /// </summary>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Also enable to Windows Firewall
            _windowsFirewallHelper.EnableForWindowsFirewall(new System.Collections.Generic.List<string>());

            base.Install(stateSaver);

            // The installer doesn't pass ROOTDIR to us anymore because we don't have
            // the right permission to read values under Installer\UserData\S-1-5-18\Products.
            // As an alternative we use the location of this assembly.
            string rootDir = null;
            // An explicit ROOTDIR argument takes precedence over the assembly location.
            if (Context.Parameters.ContainsKey("ROOTDIR"))
            {
                rootDir = Context.Parameters["ROOTDIR"];
                Context.LogMessage("Used ROOTDIR from command line: " + rootDir);
            }

            // Example: assemblypath C:\Rsm\bin\ArcMasterService.exe gives directory C:\Rsm\bin,
            // then C:\Rsm\bin\.., normalised to C:\Rsm plus a trailing separator, C:\Rsm\.
            if (rootDir == null && Context.Parameters.ContainsKey("assemblypath"))
            {
                rootDir = Context.Parameters["assemblypath"];
                rootDir = Path.GetDirectoryName(rootDir);
                rootDir = Path.Combine(rootDir, "..");
                rootDir = Path.GetFullPath(rootDir);
                rootDir += Path.DirectorySeparatorChar.ToString();

                Context.LogMessage("Used assemblypath parameter: " + rootDir);
            }
        }

        /// <summary>
        /// Firewall rules are removed first, mirroring Install, before the service registration is
        /// removed.
        /// </summary>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // Also disable from the Windows Firewall
            _windowsFirewallHelper.DisableForWindowsFirewall(new System.Collections.Generic.List<string>());

            base.Uninstall(savedState);
        }

        /// <summary>
        /// When overridden in a derived class, releases the unmanaged resources used by the
        /// <see cref="T:System.Configuration.Install.Installer"/> and optionally releases the managed
        /// resources.
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to releases only unmanaged
        /// resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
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
        }

        #endregion Designer generated code
    }
}
