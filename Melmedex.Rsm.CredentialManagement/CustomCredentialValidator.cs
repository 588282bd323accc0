/*
 * Validates credentials by deferring to an external implementation loaded from a DLL given by full
 * path. The constructor loads the assembly, takes the first exported type implementing
 * IExternalCredentialValidator and creates it once. ValidateCredentials then converts the
 * SecureStringWrapper password to a SecureString and returns whatever the external validator
 * decides.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.CredentialManagement
{
    
    internal class CustomCredentialValidator : ICredentialValidator
    {
        private readonly IExternalCredentialValidator _validator;

        public CustomCredentialValidator(string dllFileName)
        {
            // A relative name such as Validator.dll is rejected before loading, so only rooted
            // paths reach Assembly.LoadFile.
            if (!Path.IsPathRooted(dllFileName))
            {
                throw new InvalidOperationException("dll file name for credential caching must be a full path.");
            }
            Assembly assembly = Assembly.LoadFile(dllFileName);
            Type[] types = assembly.GetExportedTypes();
            Type foundType = null;
            foreach (Type type in types)
            {
                if (type.GetInterfaces().Contains(typeof(IExternalCredentialValidator)))
                {
                    foundType = type;
                    break;
                }
            }
            if (foundType == null)
            {
                throw new ReflectionTypeLoadException(types, new Exception[0],
                    "Type Implementing Melmedex.Rsm.Utilities.Credentials.ICredentialValidator not found.");
            }
            // The chosen type must have a public parameterless constructor for
            // Activator.CreateInstance to succeed.
            object instance = Activator.CreateInstance(foundType);

            _validator = instance as IExternalCredentialValidator;
            if (_validator == null)
            {
                throw new InvalidCastException(SystemMessage.Format(
                                                   "Failed to cast {0} to ICredentialValidator", foundType.ToString()));
            }
        }

        #region ICredentialValidator Members

        public bool ValidateCredentials(string userName, SecureStringWrapper password, string clusterConfigName,
                                        string machineIdentifier)
        {
            return _validator.ValidateCredentials(userName, password.ToSecureString(), clusterConfigName, machineIdentifier);
        }

        #endregion
    }

}
