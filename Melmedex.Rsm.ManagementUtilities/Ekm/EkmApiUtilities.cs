/*
 * Loads an assembly from a file path and scans its types for the classes implementing two named
 * interfaces, handing them back through out parameters. It also builds the expected path of the
 * provider DLL inside the connector folder.
 */
using System;
using System.IO;
using System.Reflection;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.ManagementUtilities.Ekm
{
    public static class EkmApiUtilities
    {
        public const string EkmApiProviderDllFileName = "EkmClientApi.dll";

        public static void FindEkmApiTypes(
			string ekmApiProviderDllFilePath,
			string rawServiceInterfaceTypeName, out Type rawServiceType,
			string connectionFactoryInterfaceTypeName, out Type connectionFactoryType)
		{
			// Outputs start as null so that a caller sees null when type loading fails and is only
			// logged.
			rawServiceType = null;
			connectionFactoryType = null;
			var ekmApiProviderAssembly = Assembly.LoadFile(ekmApiProviderDllFilePath);
            if (ekmApiProviderAssembly == null) { return; }

            try
            {
                foreach (var type in ekmApiProviderAssembly.GetTypes())
                {
                    Type implementedInterface;
                    if (type.Assembly != ekmApiProviderAssembly)
                    {
                        continue;
                    }
                    implementedInterface = type.GetInterface(rawServiceInterfaceTypeName);
                    if (implementedInterface != null)
                    {
                        // A type implementing both interfaces is taken only as the raw service,
                        // and a later match overwrites an earlier one.
                        rawServiceType = type;
                    }
                    else
                    {
                        implementedInterface = type.GetInterface(connectionFactoryInterfaceTypeName);
                        if (implementedInterface != null)
                        {
                            connectionFactoryType = type;
                        }
                    }
                }

                if (rawServiceType == null || connectionFactoryType == null)
                {
                    // This exception is not caught by the handler below, so it reaches the caller.
                    throw new InvalidOperationException(
                        "EkmClientApi types could not be found");
                }
            }
            catch (ReflectionTypeLoadException exception)
            {
                // GetTypes throws before the loop runs, so both outputs remain null after this is
                // logged.
                LogService.Log(LogLevel.Error, "Exception loading EKMClientApi: {0}", exception.Message);
                LogService.Log(LogLevel.Error, Diagnostics.FullExceptionTrace(exception));
            }
		}

        public static string GetEkmConnectorPath()
        {
            return Path.Combine(PathHelper.GetEkmConnectorPath, EkmApiProviderDllFileName);
        }
	}
}
