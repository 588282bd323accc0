using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Client.Sec
{
    /// <summary>
    /// Wrapper class that  writes input data and modifiers into an SEC
    /// input file format. 
    /// </summary>
    public class SecInputWriter : ISecInputWriter
    {
        /// <summary>
        /// Serialises appends from concurrent callers on one instance so entries from different
        /// writes do not interleave.
        /// </summary>
        private readonly object writeLock = new object();
        private readonly string workingDirectory;
        private readonly Stream customWriteDestination;
        private readonly string secInputFileName = String.Empty;
        internal const string StandardInputFileName = "SecInput.txt";

        protected const string StandardEntryTypeInputData = "InputData";
        protected const string StandardEntryTypeModifier = "Modifier";
        
        /// <summary>
        /// The SecInputWriter that writes the native (.txt) format input file to disk
        /// </summary>
        /// <param name="workingDirectory">The directory to write out the file - note that it must exist.</param>
        public SecInputWriter(string workingDirectory)
            : this(workingDirectory, null, StandardInputFileName)
        {            
        }

        /// <summary>
        /// The SecInputWriter that writes the native (.txt) format input file to disk
        /// </summary>
        /// <param name="workingDirectory">The directory to write out the file - note that it must exist.</param>
        /// <param name="secInputFileName"></param>
        public SecInputWriter(string workingDirectory, string secInputFileName)
            : this(workingDirectory, null, secInputFileName)
        {
        }

        /// <summary>
        /// The SecInputWriter that writes the native (.txt) format input file to disk
        /// </summary>
        /// <param name="workingDirectory">The directory to write out the file - note that it must exist.</param>
        /// <param name="customWriteDestination">If this is provided, the inputs are written to this stream instead of a file.</param>
        public SecInputWriter(string workingDirectory, Stream customWriteDestination)
            : this(workingDirectory, customWriteDestination, StandardInputFileName)
        {
        }

        /// <summary>
        /// Null or empty directory and file name are rejected up front, since every file write
        /// combines them into a path.
        /// </summary>
        public SecInputWriter(string workingDirectory, Stream customWriteDestination, string secInputFileName)
        {
            if (String.IsNullOrEmpty(workingDirectory))
                throw new ArgumentNullException("workingDirectory");
            if ( String.IsNullOrEmpty(secInputFileName))
                throw new ArgumentNullException("secInputFileName");
            
            this.workingDirectory = workingDirectory;
            this.customWriteDestination = customWriteDestination;
            this.secInputFileName = secInputFileName;
        }

        /// <summary>
        /// Cleans the input file from the given directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        public static void CleanInputFileFromDirectory(string directory)
        {
            string path = Path.Combine(directory, StandardInputFileName);

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Uses this instance to generate a SEC input file for the given inputs in the given directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="inputDataDictionary">The input data.</param>
        /// <param name="modifierDictionary">The input modifiers.</param>
        public static void GenerateSecInputFile(string directory, IDictionary<string, object> inputDataDictionary,
            IDictionary<string, string> modifierDictionary)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            if (inputDataDictionary == null)
            {
                throw new ArgumentNullException("inputDataDictionary");
            }
            if (modifierDictionary == null)
            {
                throw new ArgumentNullException("modifierDictionary");
            }

            // cleanup input files from previous GenerateSecInputFile call
            CleanInputFileFromDirectory(directory);

            var inputWriter = new SecInputWriter(directory);
            AddToSecInputFile(inputWriter, inputDataDictionary, modifierDictionary);
        }

        /// <summary>
        /// Adds to sec input file.
        /// </summary>
        /// <param name="inputWriter">The input writer.</param>
        /// <param name="inputDataDictionary">The input data dictionary.</param>
        /// <param name="modifierDictionary">The modifier dictionary.</param>
        public static void AddToSecInputFile(ISecInputWriter inputWriter, IDictionary<string, string> inputDataDictionary, 
            IDictionary<string, string> modifierDictionary)
        {
            var genericInputDataDictionary = new Dictionary<string, object>();

            // Copies into an object-valued dictionary to reuse the type dispatch below; a string
            // value always takes the string branch.
            foreach (var entry in inputDataDictionary)
            {
                genericInputDataDictionary.Add(entry.Key, entry.Value);
            }

            AddToSecInputFile(inputWriter, genericInputDataDictionary, modifierDictionary);
        }

        /// <summary>
        /// A batch write of all the inputs and modifiers to an Sec Input File
        /// </summary>
        /// <param name="inputWriter">The input writer.</param>
        /// <param name="inputDataDictionary">The input data dictionary.</param>
        /// <param name="modifierDictionary">The modifier dictionary.</param>
        public static void AddToSecInputFile(ISecInputWriter inputWriter, IDictionary<string, object> inputDataDictionary, IDictionary<string, string> modifierDictionary)
        {
            foreach (var entry in inputDataDictionary)
            {
                // Order of checks matters: a string is itself an IEnumerable of char, not
                // IEnumerable<string>, so it falls through to the string branch rather than a
                // list.
                if (entry.Value is IEnumerable<string>)
                {
                    inputWriter.WriteInputData(entry.Key, (IEnumerable<string>)entry.Value);
                }
                else if (entry.Value is IEnumerable<KeyValuePair<string, string>>)
                {
                    inputWriter.WriteInputData(entry.Key, (IEnumerable<KeyValuePair<string, string>>) entry.Value);
                }
                else if (entry.Value is IEnumerable<Tuple<string, string>>)
                {
                    var convertedToKeyValue = ((IEnumerable<Tuple<string, string>>) entry.Value).Select(
                        t => new KeyValuePair<string, string>(t.Item1, t.Item2));
                    inputWriter.WriteInputData(entry.Key, convertedToKeyValue);
                }
                else if (entry.Value is string)
                {
                    inputWriter.WriteInputData(entry.Key, (string)entry.Value);
                }
                else
                {
                    // Any other value type, including null, throws before the modifiers are
                    // written, leaving already-written inputs in the file.
                    throw new InvalidOperationException(SystemMessage.Format("The value for Input Data, {0}, is not of a supported type",
                                                             entry.Key));
                }
            }

            foreach (var entry in modifierDictionary)
            {
                inputWriter.WriteModifier(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="entryType">Type of the entry.</param>
        /// <param name="name">The name.</param>
        /// <param name="value">the value as a string.</param>
        public virtual void WriteEntry(string entryType, string name, string value)
        {
            PrivateWriteEntry(entryType, name, value);
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="entryType">Type of the entry.</param>
        /// <param name="name">The name.</param>
        /// <param name="valueList">the value a list of string values.</param>
        public virtual void WriteEntry(string entryType, string name, IEnumerable<string> valueList)
        {
            PrivateWriteEntry(entryType, name, valueList);
        }

        /// <summary>
        /// Writes the entry.
        /// </summary>
        /// <param name="entryType">Type of the entry.</param>
        /// <param name="name">The name.</param>
        /// <param name="keyValuePairList">The list of key value pairs.</param>
        public virtual void WriteEntry(string entryType, string name, IEnumerable<KeyValuePair<string, string>> keyValuePairList)
        {
            PrivateWriteEntry(entryType, name, keyValuePairList); 
        }

        /// <summary>
        /// Write an input data entry into an SEC Input File. 
        /// </summary>
        /// <param name="name">The name of the input data pair</param>
        /// <param name="value">The value of the input data pair</param>
        public virtual void WriteInputData(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            PrivateWriteEntry(StandardEntryTypeInputData, name, value);
        }
        /// <summary>
        /// Write input data as a list entry into an SEC Input File. 
        /// </summary>
        /// <param name="name">The name of the input data pair.</param>
        /// <param name="valueList">The list of values of input data pair</param>
        public virtual void WriteInputData(string name, IEnumerable<string> valueList)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            PrivateWriteEntry(StandardEntryTypeInputData, name, valueList);
        }

        /// <summary>
        /// Write key-value pairs as a pairs entry into an SEC Input File. 
        /// </summary>
        /// <param name="name">The name of the input data pair.</param>
        /// <param name="keyValuePairList">The list of key value pairs.</param>
        public virtual void WriteInputData(string name, IEnumerable<KeyValuePair<string, string>> keyValuePairList)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            PrivateWriteEntry(StandardEntryTypeInputData, name, keyValuePairList);
        }

        /// <summary>
        /// Write a modifier entry into an SEC Input File. 
        /// </summary>
        /// <param name="name">The name of the modifier</param>
        /// <param name="value">The value of the modifier</param>
        public virtual void WriteModifier(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            PrivateWriteEntry(StandardEntryTypeModifier, name, value);
        }


        private void PrivateWriteEntry(string entryType, string name, string value)
        {
            if (String.IsNullOrEmpty(entryType))
                throw new ArgumentNullException("entryType");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Each entry is "#begin", type, name, value, "#end" on separate lines, followed by a
            // blank separator line; single quotes in the value become double quotes.
            Write(String.Join(Environment.NewLine, new[]
            {
                "#begin",
                entryType,
                name,
                string.IsNullOrEmpty(value) ? value : value.Replace('\'', '\"'),
                "#end",
                Environment.NewLine // add extra line
            })
            );
        }

        private void PrivateWriteEntry(string entryType, string name, IEnumerable<string> valueList)
        {
            if (String.IsNullOrEmpty(entryType))
                throw new ArgumentNullException("entryType");

            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            // Materialised once so the count and the join read the same items; a null list throws
            // here.
            var listValue = valueList.ToList();
            string[] writeComponent;
            // An empty list is written as the "#emptylist" marker so it is distinct from a list
            // holding one empty string.
            if (listValue.Count == 0)
            {
                writeComponent = new[]
                {
                    "#begin",
                    entryType,
                    name,
                    "#emptylist",
                    "#end",
                    Environment.NewLine // add extra line
                };
            }
            else
            {
                writeComponent = new[]
                {
                    "#begin",
                    entryType,
                    name,
                    "#list",
                    String.Join(Environment.NewLine, listValue.Select(v => string.IsNullOrEmpty(v) ? v : v.Replace('\'', '\"')).ToArray()),
                    "#end",
                    Environment.NewLine // add extra line
                };
            }
            Write(String.Join(Environment.NewLine, writeComponent));
        }

        private void PrivateWriteEntry(string entryType, string name, IEnumerable<KeyValuePair<string, string>> keyValuePairList)
        {
            if (string.IsNullOrEmpty(entryType))
                throw new ArgumentNullException("entryType");

            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            string[] writeComponent;
            var listValue = keyValuePairList.ToList();
            if (listValue.Count == 0)
            {
                writeComponent = new[]
                {
                    "#begin",
                    entryType,
                    name,
                    "#emptypairs",
                    "#end",
                    Environment.NewLine // add extra line
                };
            }
            else
            {
                // Each pair becomes two lines, key then value; only values get the quote
                // replacement, keys are written unchanged.
                var pairsStringList = listValue.Select(
                        pair => new []{pair.Key, string.IsNullOrEmpty(pair.Value) ? pair.Value : pair.Value.Replace('\'', '\"')}); 

                var pairLines = new List<string>();
                foreach (var pairsString in pairsStringList)
                {
                    pairLines.AddRange(pairsString);
                }

                writeComponent = new[]
                {
                    "#begin",
                    entryType,
                    name,
                    "#pairs",
                    string.Join(Environment.NewLine, pairLines.ToArray()),
                    "#end",
                    Environment.NewLine // add extra line
                };
            }
            Write(String.Join(Environment.NewLine, writeComponent));
        }

        private void Write(string text)
        {
            lock (writeLock)
            {
                if (customWriteDestination == null)
                {
                    // Opens in append mode for every entry, so each Write adds to the end of the
                    // file and creates it when absent.
                    var file = Path.Combine(workingDirectory, secInputFileName);
                    using (var writer = new StreamWriter(file, true) { AutoFlush = true })
                        writer.WriteLine(text);
                    return;
                }

                // The StreamWriter is not disposed, which leaves the caller's stream open;
                // AutoFlush pushes each entry out at once.
                var textWriter = new StreamWriter(customWriteDestination) { AutoFlush = true };
                textWriter.WriteLine(text);
            }
        }


    }
}
