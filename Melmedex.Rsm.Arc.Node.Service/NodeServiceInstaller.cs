/*
 * Registers the node service with the Windows service control manager when an installation tool
 * runs this installer, which RunInstaller(true) makes it discoverable to. The constructor sets up
 * the service to start automatically under LocalSystem, after the workstation and TCP/IP services.
 * One WindowsFirewallHelper is shared by both paths. Install opens the firewall before the base
 * installation and then works out a root directory from the install context. Uninstall closes the
 * firewall before the base uninstall. The static constructor hooks assembly resolution and
 * unhandled-exception logging before any instance is built.
 */
using System;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Utilities;
using System.IO;

namespace Melmedex.Rsm.Arc.Node.Service
{
    [RunInstaller(true)]
    public class NodeServiceInstaller : Installer
    {
        private readonly WindowsFirewallHelper _windowsFirewallHelper;
        /// <summary>
        /// Runs before the instance constructor touches ApplicationConfiguration or
        /// WindowsFirewallHelper. Any of their assemblies that fail normal loading then go through
        /// AssemblyResolver.LoadFromRsmFolder.
        /// </summary>
        static NodeServiceInstaller()
        {
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.LoadFromRsmFolder;
            AppDomain.CurrentDomain.UnhandledException += Melmedex.Rsm.Arc.Core.Utilities.CurrentDomain_UnhandledException;
        }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        public NodeServiceInstaller()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            ServiceInstaller serviceInstaller = new ServiceInstaller();
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();

            // This name must equal the one NodeService assigns itself, or the installed entry
            // would not match the running service.
            serviceInstaller.ServiceName = ApplicationConfiguration.ArcNodeServiceName;
            // The product version is appended so the display name shows which release is
            // installed.
            serviceInstaller.DisplayName = "Melmedex RSM Cluster Node Service " + ApplicationConfiguration.GetProductDisplayVersion();
            serviceInstaller.Description = "Melmedex RSM Cluster Node Service.  Acts as a simple cluster execution node.";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            // The service controller starts these services before this one and will not start it
            // if they fail.
            serviceInstaller.ServicesDependedOn = new string[] { "lanmanworkstation", "Tcpip" };
            Installers.Add(serviceInstaller);

            // LocalSystem needs no credentials, so Username and Password are left null.
            processInstaller.Account = ServiceAccount.LocalSystem;
            processInstaller.Username = null;
            processInstaller.Password = null;
            Installers.Add(processInstaller);

            // The helper receives this installer and is kept in a field so that Install and
            // Uninstall act through the same instance.
            _windowsFirewallHelper = new WindowsFirewallHelper(this);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Called with an empty list, before base.Install registers the service.
            _windowsFirewallHelper.EnableForWindowsFirewall(new List<string>());
            
            base.Install(stateSaver);
           
            string rootDir = null;

            // A ROOTDIR parameter takes precedence; assemblypath is consulted only when ROOTDIR is
            // absent.
            if (Context.Parameters.ContainsKey("ROOTDIR"))
            {
                rootDir = Context.Parameters["ROOTDIR"];

                Context.LogMessage("Used ROOTDIR from command line: " + rootDir);
            }

            // Takes the parent of the executable's folder, with a trailing separator. For example,
            // C:\App\bin\ArcNodeService.exe gives C:\App\bin, then C:\App\bin\.., normalised to
            // C:\App and finally C:\App\.
            if (rootDir == null && Context.Parameters.ContainsKey("assemblypath"))
            {
                rootDir = Context.Parameters["assemblypath"];
                rootDir = Path.GetDirectoryName(rootDir);
                rootDir = Path.Combine(rootDir, "..");
                rootDir = Path.GetFullPath(rootDir);
                rootDir = rootDir + Path.DirectorySeparatorChar;

                Context.LogMessage("Used assemblypath parameter: " + rootDir);
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            // The firewall change is reversed first, with the same empty list that Install used.
            _windowsFirewallHelper.DisableForWindowsFirewall(new List<string>());
            base.Uninstall(savedState);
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
        }

        #endregion
    }
}
