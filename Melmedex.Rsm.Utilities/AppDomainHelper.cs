using System;

namespace Melmedex.Utilities
{
    /// <summary>
    /// Creates objects in application domains of their own.
    /// </summary>
    public static class AppDomainHelper
    {
        /// <summary>Creates an application domain set up like the current one and a T inside it.</summary>
        public static T CreateTypeInNewDomain<T>(string friendlyName) where T : MarshalByRefObject
        {
            AppDomain domain = AppDomain.CreateDomain(friendlyName, null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }
    }
}
