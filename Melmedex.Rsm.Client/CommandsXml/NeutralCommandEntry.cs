using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Defines the platform independent application and its arguments.
    /// </summary>
    /// <remarks>
    /// This class is typically required for script languages that handle the platform difference in the application as well
    /// as the arguments, for instance Python
    /// </remarks>
    public class NeutralCommandEntry : GenericCommandEntry
    {
        /// <summary>
        /// This becomes the platform element name, so neutral entries are written as a neutral
        /// element.
        /// </summary>
        private const string NeutralElementName="neutral";


        /// <summary>
        /// Initializes a new instance of the <see cref="NeutralCommandEntry" /> class.
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="args">The args.</param>
        public NeutralCommandEntry(string appPath, string args):
            base(NeutralElementName, appPath, args, useDefaultEnvironmentVars: true)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NeutralCommandEntry" /> class.
        /// </summary>
        /// <param name="appPath">The application path.</param>
        /// <param name="args">The args.</param>
        /// <param name="customEnvironmentVars">Environment variables.</param>
        public NeutralCommandEntry(string appPath, string args, IEnumerable<KeyValuePair<string, string>> customEnvironmentVars):
            base(NeutralElementName, appPath, args, customEnvironmentVars)
        {
        }
    }
}
