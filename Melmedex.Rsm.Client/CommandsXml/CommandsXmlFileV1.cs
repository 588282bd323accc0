/*
 * Builds a commands.xml document in memory with XmlDocument while the object is constructed, and
 * writes it to a directory on request. The constructor calls CreateShell first, which creates the
 * jobCommands root and its one command element. CreateNumCores and CreateCommandEntryBlock then
 * append children to that element, so they depend on the shell existing. Derived classes reach the
 * document through CommandsXmlDoc and are expected to hold CommandsXmlDocLock, the same lock
 * SaveToDirectory takes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Class for writing commands.xml files via the XmlDocument DOM
    /// </summary>
    public class CommandsXmlFileV1
    {
        #region fields
        /// <summary>
        /// CleanupDirectory and SaveToDirectory both use this name, so they target the same file.
        /// </summary>
        internal const string CommandsXmlFileName = "commands.xml";

        private readonly XmlDocument commandsXmlDoc;
        private readonly string      jobName;
        private readonly int         clusterNumCores;

        /// <summary>
        /// CreateShell assigns this element, and every later element is appended under it.
        /// </summary>
        private XmlElement commandElement;
        private readonly object xmlDocLock = new object();
        #endregion


        #region constructors
        /// <summary>
        /// The entries sequence must not be null, but null items inside it are skipped. Entry
        /// blocks are appended after the optional cores element, in the order the entries are
        /// given.
        /// </summary>
        internal CommandsXmlFileV1(string jobName, int clusterNumCores, IEnumerable<GenericCommandEntry> entries)
        {
            this.jobName = jobName;
            commandsXmlDoc = new XmlDocument();
            this.clusterNumCores = clusterNumCores;

            CreateShell();
            // Only a positive count writes a cores element, so -1 from the shorter overloads and 0
            // both leave it out. For example, 8 produces <cores>8</cores>.
            if (clusterNumCores > 0)
                CreateNumCores();
            
            foreach (var entry in entries)
                if (entry != null)
                    CreateCommandEntryBlock(entry); 

        }
            
        internal CommandsXmlFileV1(string jobName, IEnumerable<GenericCommandEntry> entries) : this(jobName, -1, entries)
        {
        }

        /// <summary>
        /// The array is copied into a list, and a null array becomes an empty list, which yields a
        /// document with only the shell and optional cores.
        /// </summary>
        internal CommandsXmlFileV1(string jobName, int clusterNumCores, params GenericCommandEntry[] entries)
            : this(jobName, clusterNumCores, entries != null ? new List<GenericCommandEntry>(entries) : new List<GenericCommandEntry>())
        {
        }

        internal CommandsXmlFileV1(string jobName, params GenericCommandEntry[] entries)
            : this(jobName, -1, entries != null ? new List<GenericCommandEntry>(entries) : new List<GenericCommandEntry>())
        {
        }


        #endregion


        #region public methods
        /// <summary>
        /// Deletes commands.xml from the directory if it exists; nothing happens when it is absent.
        /// </summary>
        public static void CleanupDirectory(string directory)
        {
            if (File.Exists(Path.Combine(directory, CommandsXmlFileName)))
                File.Delete(Path.Combine(directory, CommandsXmlFileName));
        }

        public virtual void SaveToDirectory(string workingDirectory)
        {
            // This lock keeps a save from interleaving with derived-class edits made under
            // CommandsXmlDocLock.
            lock (xmlDocLock)
            {
                // save commands.xml to the working directory
                string commandsFile = workingDirectory + Path.DirectorySeparatorChar + CommandsXmlFileName;
                // Any existing file is removed before the whole document is written out again.
                if (File.Exists(commandsFile))
                    File.Delete(commandsFile);
                commandsXmlDoc.Save(commandsFile);
            }
        }

        #endregion

        #region protected properties

        /// <summary>
        /// Gets the commands.xml in the form of a <see cref="IXPathNavigable"/> object.
        /// </summary>
        protected IXPathNavigable CommandsXmlDoc
        {
            get { return commandsXmlDoc; }
        }

        /// <summary>
        /// Gets the lock for the commands.xml document.
        /// </summary>
        /// <remarks>
        /// In derived classes all operations that use the <see cref="CommandsXmlDoc"/> should be locked with this property.
        /// </remarks>
        protected object CommandsXmlDocLock
        {
            get { return xmlDocLock; }
        }
        #endregion

        #region private methods
        private void CreateShell()
        {
            // add the root node to hold the commands.xml contents
            var rootNode = commandsXmlDoc.CreateElement("jobCommands");
            commandsXmlDoc.AppendChild(rootNode);

            // add the command element
            commandElement = commandsXmlDoc.CreateElement("command");
            // create the name attribute
            var commandNameAttribute = commandsXmlDoc.CreateAttribute("name");
            // The command name comes from jobName, while wait is always written as "true".
            commandNameAttribute.Value = jobName;
            commandElement.Attributes.Append(commandNameAttribute);

            var waitAttribute = commandsXmlDoc.CreateAttribute("wait");
            waitAttribute.Value = "true";
            commandElement.Attributes.Append(waitAttribute);

            rootNode.AppendChild(commandElement);
        }

        private void CreateNumCores()
        {
            var coresElement = commandsXmlDoc.CreateElement("cores");
            // Formatting with the invariant culture writes the count as plain digits regardless of
            // the current culture.
            coresElement.InnerText = string.Format(CultureInfo.InvariantCulture, "{0}", clusterNumCores);
            commandElement.AppendChild(coresElement);
        }

        private void CreateCommandEntryBlock(GenericCommandEntry entry)
        {
            // add the platform element
            var platformElement = commandsXmlDoc.CreateElement(entry.EntryElementName); 

            var appElement = commandsXmlDoc.CreateElement("app");
            appElement.InnerText = entry.AppPath;
            platformElement.AppendChild(appElement);
            

            // add the command arguments element
            var argElement = commandsXmlDoc.CreateElement("args");
            argElement.InnerText = entry.Args;
            platformElement.AppendChild(argElement);

            foreach (var envVar in entry.EnvironmentVariables)
            {
                // Variables with a null or empty name are dropped, so every env element gets a
                // non-empty name attribute.
                if (string.IsNullOrEmpty(envVar.Key))
                    continue;

                // The argElement variable is reused for each env element; the args element it held
                // has already been appended, so it is not lost.
                argElement = commandsXmlDoc.CreateElement("env");
                var nameAttribute = commandsXmlDoc.CreateAttribute("name");
                nameAttribute.Value = envVar.Key;
                argElement.Attributes.Append(nameAttribute);
                argElement.InnerText = envVar.Value;
                platformElement.AppendChild(argElement);
            }

            // The finished platform block is attached under the command element, after cores and
            // any earlier entries.
            commandElement.AppendChild(platformElement);
        }
        #endregion
    }
}
