/*
 * Obtains a MaterialDesignerConnector for a SpaceClaim session. It either matches a running
 * session to the plug-in id embedded in a name or starts a new session. Each attempt creates a
 * ConnectorBridge in a fresh AppDomain and calls it through the remoting proxy, so the API
 * initialization and attach happen inside that domain. It then reads Connector and unloads the
 * domain in a finally block, whether or not the attach succeeded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Melmedex.MaterialDesigner.Connector;
using Melmedex.Rsm.Utilities;
using Melmedex.Utilities;
using SpaceClaim;
using SpaceClaim.Api.V17;
using SpaceClaim.Api.V17.Extensibility;
using Melviren.SpaceClaim.RemoteItf;
using SCApi = SpaceClaim.Api.V17;
using System.Runtime.Remoting.Channels;

namespace Melmedex.MaterialDesigner.Wrapper
{
    internal class ConnectorBridge : MarshalByRefObject
    {
        /// <summary>
        /// A static constructor runs once in each AppDomain that uses the type, so every new bridge
        /// domain initializes the API before any attach call.
        /// </summary>
        static ConnectorBridge()
        {
            Api.Initialize();
        }

        #region connection management

        public static MaterialDesignerConnector ConnectToExistingSession(string plugInName)
        {
            // Null or empty names return null without enumerating any session.
            if (string.IsNullOrEmpty(plugInName))
                return null;

            uint plugInId = GetPlugInId(plugInName);

            // The query is lazy: sessions are attached one at a time, each in its own throwaway
            // domain, and enumeration stops at the first connector whose PlugInId equals the
            // parsed id; with no match the result is null.
            return (from session in Session.GetSessions()
                    select ConnectToExistingSession(session)).FirstOrDefault((connector) => connector.PlugInId == plugInId);
        }

        private static uint GetPlugInId(string plugInName)
        {
            // Takes the digits between the brackets, so "SpaceClaim[42]" yields 42; a name without
            // that pattern yields 0.
            Regex regex = new Regex(@"SpaceClaim\[(?<id>\d+)\]");
            var match = regex.Match(plugInName);
            if (!match.Success)
                return 0;

            return uint.Parse(match.Groups["id"].Value);
        }

        private static MaterialDesignerConnector ConnectToExistingSession(Session session)
        {
            ConnectorBridge bridge = AppDomainHelper.CreateTypeInNewDomain<ConnectorBridge>("ConnectorBridge");
            try
            {
                bridge.AttachToSession(session);
                return bridge.Connector;
            }
            finally
            {
                // Connector has already been read by this point, and the domain is unloaded even
                // when AttachToSession throws.
                AppDomain.Unload(bridge.AppDomain);
            }
        }

        public static MaterialDesignerConnector ConnectToNewSession(bool batchMode, string spaceClaimLocation, bool useWBLanguage, string additionalArguments)
        {
            ConnectorBridge bridge = AppDomainHelper.CreateTypeInNewDomain<ConnectorBridge>("ConnectorBridge");
            try
            {
                // Null when the started session is missing or not attachable; the domain is
                // unloaded either way.
                return bridge.StartSession(batchMode, spaceClaimLocation, useWBLanguage, additionalArguments) ? bridge.Connector : null;
            }
            finally
            {
                AppDomain.Unload(bridge.AppDomain);
            }
        }

        public bool StartSession(bool batchMode, string spaceClaimLocation, bool useWBLanguage, string additionalArguments)
        {
            Trace.WriteLine("StartSession ShowApplication is " + batchMode.ToString());
            Trace.WriteLine("StartSession executableFolder is " + spaceClaimLocation);
            Trace.WriteLine("StartSession AdditionalArguments is " + additionalArguments);
            var startupOptions = new StartupOptions(120000);

            // batchMode hides the application window; the splash screen is suppressed in every
            // case.
            startupOptions.ShowApplication = !batchMode;
            startupOptions.ShowSplashScreen = false;
            startupOptions.ExecutableFolder = spaceClaimLocation;

            if (useWBLanguage)
            {
                String melvirenLocale = ApplicationConfiguration.GetMelmedexLocaleEnvironment();
                // Only the exact value "en-us" is shortened to "en"; any other locale, e.g. "de",
                // passes as is, appending a space and then UiCulture="de" to the arguments.
                if (melvirenLocale == "en-us")
                    melvirenLocale = "en";

                additionalArguments += " UiCulture=\"" + melvirenLocale + "\"";
            }

            startupOptions.AdditionalArguments = additionalArguments;

            var session = SCApi.Session.Start(startupOptions);
            // Attaching is skipped unless the started session reports itself attachable.
            if (session == null || !session.IsAttachable)
            {
                return false;
            }

            Api.AttachToSession(session);
            return true;
        }

        public void AttachToSession(SCApi.Session session)
        {
            Api.AttachToSession(session);
        }
        #endregion

        public MaterialDesignerConnector Connector
        {
            get
            {
                return AddIn.GetInstance<MaterialDesignerConnector>();
            }
        }

        /// <summary>
        /// When called through the proxy this runs inside the bridge's own domain, which gives the
        /// static callers the domain to unload.
        /// </summary>
        public AppDomain AppDomain
        {
            get
            {
                return AppDomain.CurrentDomain;
            }
        }
    }
}
