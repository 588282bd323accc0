/*
 * Adds or removes entries in two Windows Firewall authorized-application registry lists, one per
 * profile, under HKEY_LOCAL_MACHINE. Both public methods take the main file path from the
 * installer context's assembly path parameter and process that file. They then process each
 * additional file name, resolved against that file's directory. The private helpers open the two
 * list keys in turn, set or delete a value named by the file's full path, and swallow any
 * exception.
 */
namespace Melmedex.Rsm.Utilities
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using Microsoft.Win32;

    public class WindowsFirewallHelper
    {
        [SuppressMessage( "Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification = "This is more readable" )]
        private readonly static string AssemblyPathParameterName = "assemblypath";
        [SuppressMessage( "Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification = "This is more readable" )]
        private readonly static string DomainProfileFirewallApplicationKeyPath =
          @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile\AuthorizedApplications\List";
        [SuppressMessage( "Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification = "This is more readable" )]
        private readonly static string StandardProfileFirewallApplicationKeyPath =
          @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile\AuthorizedApplications\List";

        /// <summary>
        /// Supplies Context.Parameters at the time Enable or Disable is called, so the context must
        /// hold the assembly path parameter by then.
        /// </summary>
        private readonly Installer _serviceInstaller;

        public WindowsFirewallHelper( Installer serviceInstaller )
        {
            _serviceInstaller = serviceInstaller;
        }

        public void EnableForWindowsFirewall( IEnumerable<string> additionalFilesToRegister )
        {
            // Register the workbench server in the Windows Firewall
            var parameters = _serviceInstaller.Context.Parameters;
            string fileName = parameters[AssemblyPathParameterName];
            // Additional files are resolved against this directory; Path.Combine uses a rooted
            // name as it is.
            string directory = Path.GetDirectoryName( fileName );
            AddWindowsFirewallRegistryKeys( fileName );

            // Each file gets its own pair of registry values, keyed by its full path.
            foreach ( string fileToRegister in additionalFilesToRegister )
            {
                    fileName = Path.Combine( directory, fileToRegister );
                    AddWindowsFirewallRegistryKeys( fileName );
                }
            }

        public void DisableForWindowsFirewall( IEnumerable<string> additionalFilesToRemove )
        {
            // Unregister the workbench server in the Windows Firewall
            var parameters = _serviceInstaller.Context.Parameters;
            string fileName = parameters[ AssemblyPathParameterName ];
            string directory = Path.GetDirectoryName( fileName );
            RemoveWindowsFirewallRegistryKeys( fileName );
            // Removal mirrors registration: the same file names must be passed so the same value
            // names are deleted.
            foreach ( string fileToRemove in additionalFilesToRemove )
            {
                    fileName = Path.Combine( directory, fileToRemove );
                    RemoveWindowsFirewallRegistryKeys( fileName );
                }
            }

        /// <summary>
        /// Add a entries to the Windows Firewall authorized application lists for the specified file.
        /// </summary>
        /// <param name="assemblyPath">The full path to the file to enable for in the Windows Firewall.</param>
        private static void AddWindowsFirewallRegistryKeys( string assemblyPath )
        {
            RegistryKey firewallApplicationKey = null;
            RegistryKey parentKey = Registry.LocalMachine;
            string fileNameFile = Path.GetFileName( assemblyPath );
            // For a path such as C:\app\svc.exe the value is "C:\app\svc.exe:*:Enabled:svc.exe",
            // stored under the name C:\app\svc.exe.
            string valueToAdd = string.Format( "{0}:*:Enabled:{1}", assemblyPath, fileNameFile ); //"<Processpath>:Protocol:Status:FriendlyName"
            // Any exception, such as lacking rights to write under HKEY_LOCAL_MACHINE, is
            // swallowed, so callers get no signal of failure.
            try
            {
                var keys = new List<string>
                                       {
                                           DomainProfileFirewallApplicationKeyPath,
                                           StandardProfileFirewallApplicationKeyPath
                                       };
                foreach ( var key in keys )
                {
                        // OpenSubKey returns null when a list key does not exist; SetValue then
                        // throws, the catch ends the loop, and any remaining list is left
                        // unwritten.
                        firewallApplicationKey = parentKey.OpenSubKey( key, true );
                        firewallApplicationKey.SetValue( assemblyPath, valueToAdd, RegistryValueKind.String );
                        firewallApplicationKey.Close();
                }
            }
            catch ( Exception )
            {
            }
            finally
            {
                // Closes the last key opened, covering the case where an exception left it open.
                if ( firewallApplicationKey != null )
                    firewallApplicationKey.Close();

                if ( parentKey != null )
                    parentKey.Close();
            }
        }


        /// <summary>
        /// Remove a entries to the Windows Firewall authorized application lists for the specified file.
        /// </summary>
        /// <param name="assemblyPath">The full path to the file to disable for in the Windows Firewall.</param>
        private static void RemoveWindowsFirewallRegistryKeys( string assemblyPath )
        {
            RegistryKey firewallApplicationKey = null;
            RegistryKey parentKey = Registry.LocalMachine;

            try
            {
                var keys = new List<string>
                               {
                                   DomainProfileFirewallApplicationKeyPath,
                                   StandardProfileFirewallApplicationKeyPath
                               };
                foreach ( var key in keys )
                {
                        firewallApplicationKey = parentKey.OpenSubKey( key, true );
                        // Passing false makes DeleteValue do nothing when the value is absent, so
                        // removing an unregistered file does not throw.
                        firewallApplicationKey.DeleteValue( assemblyPath, false );
                        firewallApplicationKey.Close();
                }
            }
            catch ( Exception )
            {
            }
            finally
            {
                if ( firewallApplicationKey != null )
                    firewallApplicationKey.Close();

                if ( parentKey != null )
                    parentKey.Close();
            }
        }
    }
}
