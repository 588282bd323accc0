using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Class for specifying commands and environment variables for a platform or multiple platforms in the commands.xml file.
    /// </summary>
    public class GenericCommandEntry
    {
        #region  Fields 
        internal readonly string EntryElementName;
        internal readonly string AppPath;
        internal readonly string Args;

        /// <summary>
        /// Duplicate keys are allowed and kept in insertion order; each pair becomes its own env
        /// element.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> envVars;

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="GenericCommandEntry" /> class.
        /// </summary>
        /// <param name="entryElementName">Defines the operating system of the command 'winnt', 'win64', 'lnx86' etc</param>
        /// <param name="appPath">Path to the application</param>
        /// <param name="args">Command line arguments required by the user's application</param>
        /// <param name="environmentVars">Environment variables for application</param>
        public GenericCommandEntry(string entryElementName, string appPath, string args, IEnumerable<KeyValuePair<string, string>> environmentVars) 
        {
            // Both the element name and the application path are required, since they become an
            // XML element name and the app text.
            if (string.IsNullOrEmpty(entryElementName))
                throw new ArgumentNullException("entryElementName");
            if (string.IsNullOrEmpty(appPath))
                throw new ArgumentNullException("appPath");

            EntryElementName = entryElementName;
            AppPath = appPath;
            // Args may be null; the args element is then written with no text.
            Args = args;
            if (environmentVars != null)
                envVars = new List<KeyValuePair<string, string>>(environmentVars);
            else
                envVars = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericCommandEntry" /> class.
        /// </summary>
        /// <param name="entryElementName">Defines the operating system of the command ('neutral', 'win64', 'lnx86' etc.</param>
        /// <param name="appPath">Path to the application</param>
        /// <param name="args">Command line arguments required by the user's application</param>
        public GenericCommandEntry(string entryElementName, string appPath, string args, params KeyValuePair<string, string>[] environmentVars)
            : this(entryElementName, appPath, args, environmentVars != null ? new List<KeyValuePair<string, string>>(environmentVars) : new List<KeyValuePair<string, string>>())
        {
        }

        /// <summary>
        /// GetDefaultEnvironmentVars currently returns null, so both true and false end up with an
        /// empty variable list.
        /// </summary>
        public GenericCommandEntry(string entryElementName, string appPath, string args, bool useDefaultEnvironmentVars)
            : this(entryElementName, appPath, args, useDefaultEnvironmentVars ? GetDefaultEnvironmentVars() : null)
        {
        }

        #endregion

        #region Properties
        internal IList<KeyValuePair<string, string>> EnvironmentVariables
        {
            get
            {
                // A copy is returned, so callers cannot change the entry's stored variables.
                return new List<KeyValuePair<string, string>>(envVars);
            }
        }
        #endregion

        #region private actions
        static IEnumerable<KeyValuePair<string, string>> GetDefaultEnvironmentVars()
        {
            return null;
        }
        #endregion
    }
}
