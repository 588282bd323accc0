// Small working replacement for the framework's Melmedex.Utilities library, which is not served:
// only the members Melmedex.MaterialDesigner.Wrapper calls.
using System;

namespace Melmedex.Utilities
{
    public static class AppDomainHelper
    {
        /// <summary>Creates an application domain set up like the current one and a T inside it.</summary>
        public static T CreateTypeInNewDomain<T>(string friendlyName) where T : MarshalByRefObject
        {
            AppDomain domain = AppDomain.CreateDomain(friendlyName, null, AppDomain.CurrentDomain.SetupInformation);
            return (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }
    }

    public static class ApplicationConfiguration
    {
        /// <summary>The locale of the release the wrapper serves (it reads AWP_ROOT182), "en-us" when unset.</summary>
        public static string GetMelmedexLocaleEnvironment()
        {
            string locale = Environment.GetEnvironmentVariable("AWP_LOCALE182");
            return string.IsNullOrEmpty(locale) ? "en-us" : locale;
        }
    }
}
