/*
 * Loads an external EKM client API assembly from a file path on first use and finds the types in
 * it that implement IPortalServiceRaw and IPortalConnectionFactory. It then creates instances of
 * those types on request. Both Create methods call Initialize first. Initialize hooks assembly
 * resolution so the dll's own dependencies load from its directory, then scans the assembly once
 * and caches the two types.
 */
using System;
using System.IO;
using System.Reflection;
using Melmedex.Rsm.EkmPortal;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.Web.Portal.Ekm
{
    internal class EkmRawFactory : IRawFactory
    {
        private const string EkmApiProviderDllFileName = "EkmClientApi.dll";

        private readonly string _ekmApiProviderDllFilePath;
        private bool _initialized;

        private Type _rawServiceType;
        private Type _connectionFactoryType;

        internal EkmRawFactory(string ekmApiProviderDllFilePath)
        {
            // A missing path fails here at construction rather than at the first Create call.
            if (string.IsNullOrEmpty(ekmApiProviderDllFilePath))
                throw new ArgumentNullException("ekmApiProviderDllFilePath");

            _ekmApiProviderDllFilePath = ekmApiProviderDllFilePath;
        }

        internal EkmRawFactory() : this(GetEkmConnectorPath())
        {
        }

        private static string GetEkmConnectorPath()
        {
            return Path.Combine(PathHelper.GetEkmConnectorPath, EkmApiProviderDllFileName);
        }

        public bool AllowAboutToOpenExistingConnectionCallback
        {
            get { return true; }
        }

        public IPortalServiceRaw CreateService(IConnection connection)
        {
            // The discovered type must have a public constructor that takes the connection as its
            // only argument, or CreateInstance throws.
            Initialize();
            if (_rawServiceType == null)
                throw new InvalidOperationException("Could not locate an implementation of IPortalServiceRaw");

            return (IPortalServiceRaw)Activator.CreateInstance(_rawServiceType, connection);
        }

        public IPortalConnectionFactory CreateConnectionFactory()
        {
            Initialize();
            if (_connectionFactoryType == null)
                throw new InvalidOperationException("Could not locate an implementation of IPortalConnectionFactory");

            return (IPortalConnectionFactory)Activator.CreateInstance(_connectionFactoryType);
        }

        private void Initialize()
        {
            // _initialized is set only after the scan returns. If the file check throws, the next
            // call tries again. If the scan finds nothing, later calls skip the scan and throw
            // InvalidOperationException because the types are still null.
            if (_initialized) return;

            if (!File.Exists(_ekmApiProviderDllFilePath))
                throw new FileNotFoundException("The expected EKM dll does not exist : " + _ekmApiProviderDllFilePath);

            // The handler is attached before the load so that dependencies the runtime cannot find
            // are looked up next to the EKM dll.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            FindEkmApiInterfaces(_ekmApiProviderDllFilePath, out _rawServiceType, out _connectionFactoryType);

            _initialized = true;
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A display name such as "Foo, Culture=neutral" reduces to "Foo", and the file
            // searched for becomes "Foo.dll".
            var argsName = new AssemblyName(args.Name);

            string assemblyBaseName = argsName.Name + ".dll";

            var dir = Path.GetDirectoryName(_ekmApiProviderDllFilePath);
            // Returning null lets the runtime report its usual load failure.
            if (String.IsNullOrEmpty(dir)) return null;

            var fullpath = Path.Combine(dir, assemblyBaseName);

            if (!File.Exists(fullpath))
                return null;

            return Assembly.LoadFrom(fullpath);
        }

        private static void FindEkmApiInterfaces(string ekmApiProviderDllFilePath, out Type rawServiceType, out Type connectionFactoryType)
        {
            rawServiceType = null;
            connectionFactoryType = null;
            var asm = Assembly.LoadFile(ekmApiProviderDllFilePath);
            if (asm == null) return;

            try
            {
                foreach (var type in asm.GetTypes())
                {
                    if (type.Assembly != asm) continue;
                    // The match is by simple interface name, not by type identity. When several
                    // types qualify, the last one wins, and a type that implements both interfaces
                    // is used only as the raw service.
                    var iface = type.GetInterface(typeof(IPortalServiceRaw).Name);
                    if (iface != null)
                    {
                        rawServiceType = type;
                    }
                    else
                    {
                        iface = type.GetInterface(typeof(IPortalConnectionFactory).Name);
                        if (iface != null) connectionFactoryType = type;
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                // GetTypes throws before any type is examined, so both outputs stay null and the
                // Create methods then report that no implementation was found.
                LogService.Log(LogLevel.Error, "Exception loading EKMClientApi: {0}", ex.Message);
                LogService.Log(LogLevel.Error, Melmedex.Rsm.Utilities.Diagnostics.FullExceptionTrace(ex));
            }
        }
    }
}
