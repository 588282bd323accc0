/*
 * Installs the launcher as an automatically started service running as LocalSystem, depending on
 * the workstation and TCP/IP services. WindowsFirewallHelper enables firewall exemptions during
 * install and disables them during uninstall, before the base installers run in each case. Install
 * then works out a root directory, first from the ROOTDIR parameter and otherwise from the parent
 * of the assembly's folder, and logs which source it used.
 */
namespace Melmedex.Rsm.Launcher
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.ServiceProcess;
    using System.IO;

    using Utilities;
    using ManagementUtilities;

    [RunInstaller(true)]
    public class LauncherServiceInstaller : Installer
    {
        /// <summary>
        /// Passed to both EnableForWindowsFirewall and DisableForWindowsFirewall so install and
        /// uninstall name the same set; it is empty, so no extra executables are named.
        /// </summary>
        private static readonly ReadOnlyCollection<string> AdditionalExecutablesForFirewallExemption = new List<string>().AsReadOnly();

        private readonly WindowsFirewallHelper _windowsFirewallHelper;
        private IContainer components;

        public LauncherServiceInstaller()
        {
            InitializeComponent();

            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            serviceInstaller.ServiceName = ApplicationConfiguration.LauncherServiceName;
            serviceInstaller.DisplayName = "MELMEDEX RSM Launcher Service " + ApplicationConfiguration.GetProductDisplayVersion();
            serviceInstaller.Description = "RSM Launcher service. Launches user proxy services.";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // The service control manager starts lanmanworkstation and Tcpip before this service;
            // remoting needs TCP.
            serviceInstaller.ServicesDependedOn = new[] { "lanmanworkstation", "Tcpip" };

            Installers.Add(serviceInstaller);

            // use the .NET framework service model
            processInstaller.Account = ServiceAccount.LocalSystem;
            // service will run under system account
            processInstaller.Username = null;
            // With Account set to LocalSystem, ServiceProcessInstaller ignores Username and
            // Password; they matter only for a User account.
            processInstaller.Password = null;
            Installers.Add(processInstaller);

            _windowsFirewallHelper = new WindowsFirewallHelper(this);
        }

        public override void Install(IDictionary stateSaver)
        {
            _windowsFirewallHelper.EnableForWindowsFirewall(AdditionalExecutablesForFirewallExemption);

            base.Install(stateSaver);

            string rootDir = null;

            // ROOTDIR takes precedence; assemblypath is used only when ROOTDIR is absent.
            if (Context.Parameters.ContainsKey("ROOTDIR"))
            {
                rootDir = Context.Parameters["ROOTDIR"];
                Context.LogMessage("Used ROOTDIR from command line: " + rootDir);
            }

            if (rootDir == null && Context.Parameters.ContainsKey("assemblypath"))
            {
                rootDir = Context.Parameters["assemblypath"];
                // For example, assemblypath C:\R\bin\Launcher.exe gives C:\R\bin, then
                // C:\R\bin\.., then full path C:\R, and finally C:\R\ with the trailing separator.
                rootDir = Path.GetDirectoryName(rootDir);
                rootDir = Path.Combine(rootDir, "..");
                rootDir = Path.GetFullPath(rootDir);
                rootDir = rootDir + Path.DirectorySeparatorChar;
                Context.LogMessage("Used assemblypath parameter: " + rootDir);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            // Uses the same list as Install, so the same exemptions are removed before the service
            // itself is uninstalled.
            _windowsFirewallHelper.DisableForWindowsFirewall(AdditionalExecutablesForFirewallExemption);

            base.Uninstall(savedState);
        }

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
            components = new Container();
        }
    }
}
