namespace Melmedex.Rsm.Client.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Melmedex.Rsm.Utilities;

    /// <summary>
    /// A file handler class for easily testing jobs.  It can generate
    /// the names of upload/download/output files with a variety of options
    /// specified in the flags of the constructor.
    /// </summary>
    public class TestFileHandler
    {
        /// <summary>
        /// A string tag that map to a collection of ints representing the amount 
        /// of certain types of files to create  
        /// </summary>
        public const string ProgressFilesTag = "progress";

        /// <summary>
        /// A string tag that map to a collection of ints representing the amount 
        /// of certain types of files to create  
        /// </summary>
        public const string CancelFilesTag = "cancel";

        /// <summary>
        /// A string tag that map to a collection of ints representing the amount 
        /// of certain types of files to create  
        /// </summary>
        public const string NormalFilesTag = "normal";

        /// <summary>
        /// A string tag that map to a collection of ints representing the amount 
        /// of certain types of files to create  
        /// </summary>
        public const string FailureFilesTag = "failure";

        /// <summary>
        /// A string tag that map to a collection of ints representing the amount 
        /// of certain types of files to create  
        /// </summary>
        public const string ExcludedFilesTag = "exclude";

        /// <summary>
        /// The delimiter between a file name and its extension.
        /// </summary>
        private const char ExtensionDelimiter = '.';

        /// <summary>
        /// An array of special characters.
        /// </summary>
        private static readonly char[] SupportedSpecialCharactersInFiles = { '!', '@', '#', '$', '%', '^', '&', '(', ')', '_', '+', '-', '=', '{', '}', '[', ']', ';', ',', '.' };

        /// <summary>
        /// Initializes a new instance of the <see cref="TestFileHandler"/> class. 
        /// Creates a handler with one small file and no other options specified.
        /// </summary>
        public TestFileHandler()
        {
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(new Dictionary<TestJobFileSize, int>
            {
                { TestJobFileSize.Small, 1 }, { TestJobFileSize.Medium, 0 }, { TestJobFileSize.Large, 0 }
            });
            OtherFlags = TestJobFileCreationFlags.None;
            Filtering = TestJobFileFiltering.Automatic;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestFileHandler"/> class.
        /// Creates a handler with its options specified in the paramters.
        /// </summary>
        /// <param name="size">The <see cref="TestJobFileSize"/> of the files.</param>
        /// <param name="testJobFileFlags">The special flags to add to the names.</param>
        /// <param name="filtering">The <see cref="TestJobFileFiltering"/> that determines how transfers occur.</param>
        public TestFileHandler(TestJobFileSize size, TestJobFileCreationFlags testJobFileFlags, TestJobFileFiltering filtering)
        {
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(new Dictionary<TestJobFileSize, int>
            {
                { TestJobFileSize.Small, size == TestJobFileSize.Small ? 1 : 0 }, 
                { TestJobFileSize.Medium, size == TestJobFileSize.Medium ? 1 : 0 }, 
                { TestJobFileSize.Large, size == TestJobFileSize.Large ? 1 : 0 }
            });

            OtherFlags = testJobFileFlags;
            Filtering = filtering;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestFileHandler"/> class.
        /// Creates a handler with its options specified in the paramters.
        /// </summary>
        /// <param name="numberSmallFiles">The amount of small files to create.</param>
        /// <param name="numberMediumFiles">The amount of medium files to create.</param>
        /// <param name="numberLargeFiles">The amount of large files to create.</param>
        /// <param name="testJobFileFlags">The special flags to add to the names.</param>
        /// <param name="filtering">The <see cref="TestJobFileFiltering"/> that determines how transfers occur.</param>
        public TestFileHandler(int numberSmallFiles, int numberMediumFiles, int numberLargeFiles, TestJobFileCreationFlags testJobFileFlags, TestJobFileFiltering filtering)
        {
            FileDictionary = new ReadOnlyDictionary<TestJobFileSize, int>(new Dictionary<TestJobFileSize, int>
            {
                { TestJobFileSize.Small, numberSmallFiles }, 
                { TestJobFileSize.Medium, numberMediumFiles }, 
                { TestJobFileSize.Large, numberLargeFiles }
            });

            OtherFlags = testJobFileFlags;
            Filtering = filtering;
        }

        /// <summary>
        /// Gets or sets the <see cref="TestJobFileCreationFlags"/> for advanced handling
        /// of creating and naming files and directories.
        /// </summary>
        public TestJobFileCreationFlags OtherFlags { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="ReadOnlyDictionary{TKey,TValue}"/> containing how many files of what size to create.
        /// </summary>
        public ReadOnlyDictionary<TestJobFileSize, int> FileDictionary { get; private set; }

        /// <summary>
        /// Gets or sets the <see cref="TestJobFileFiltering"/> in place.
        /// </summary>
        public TestJobFileFiltering Filtering { get; private set; }

        /// <summary>
        /// Gets all Special Characters that we may want to test with.
        /// </summary>
        public static string AllSpecialCharacters
        {
            get
            {
                // Concatenates the special characters in array order; the string also holds '.',
                // so it adds a dot wherever it is inserted.
                return SupportedSpecialCharactersInFiles.Aggregate(string.Empty, (current, c) => current + c);
            }
        }

        /// <summary>
        /// Gets the glob from a file name and subdirectory depending on the filtering options.
        /// Handles the <see cref="TestJobFileFiltering.Automatic"/> case as well (By Returning Blank).
        /// </summary>
        /// <param name="subdirectory">The subdirectory in which the file will be placed.  Null if none.</param>
        /// <param name="fileName">The name of the file to create a glob for.</param>
        /// <param name="allowAutoBlank">
        /// A value indicating whether an automatic file should be filtered to an empty string. 
        /// Useful for <see cref="Melmedex.Rsm.Client.Core.FileTransferHandler.Downloader"/>
        /// </param>
        /// <returns>A string representing a filter glob / filter string for use in a file transfer object.</returns>
        /// <exception cref="InvalidOperationException">Filtering must be set to a value within the boundaries.</exception>
        public string GetGlobFromName(string subdirectory, string fileName, bool allowAutoBlank)
        {
            // Automatic and Explicit give the same path unless allowAutoBlank is set, in which
            // case Automatic gives an empty filter.
            switch (Filtering)
            {
                case TestJobFileFiltering.Automatic:
                    if (allowAutoBlank)
                    {
                        return string.Empty;
                    }

                    return string.IsNullOrWhiteSpace(subdirectory)
                               ? fileName
                               : PathHelper.Combine(true, subdirectory, fileName);
                case TestJobFileFiltering.Explicit:
                    return string.IsNullOrWhiteSpace(subdirectory)
                               ? fileName
                               : PathHelper.Combine(true, subdirectory, fileName);
                case TestJobFileFiltering.GlobMatch:
                    // The extension starts at the first dot, so "data.tar.gz" gives the glob
                    // "*.tar.gz".
                    var extension = fileName.Contains(ExtensionDelimiter) ? fileName.Substring(fileName.IndexOf(ExtensionDelimiter)) : null;
                    if (extension != null)
                    {
                        var glob = "*" + extension;
                        if (!string.IsNullOrWhiteSpace(subdirectory))
                        {
                            return PathHelper.Combine(true, subdirectory, glob);
                        }

                        return glob;
                    }

                    // With no dot, one '?' per character: "abc" becomes "???".
                    var newGlob = fileName.Aggregate(string.Empty, (current, c) => current + '?');
                    if (!string.IsNullOrWhiteSpace(subdirectory))
                    {
                        return PathHelper.Combine(true, subdirectory, newGlob);
                    }

                    return newGlob;
                default:
                    throw new InvalidOperationException("Bad Filtering Option?");
            }
        }

        /// <summary>
        /// Gets a file name that is representative of the types of names used in the test,
        /// based on the <see cref="OtherFlags"/>.
        /// </summary>
        /// <param name="baseFileName">The file name which to manipulate.</param>
        /// <param name="subdirectory">The subdirectory if any, may be null if none.</param>
        /// <returns>A file name with some or all the flags applied to it.</returns>
        public string MangleBaseNameWithOptions(string baseFileName, string subdirectory)
        {
            string fileName = baseFileName;
            if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasCapitalization))
            {
                fileName = string.Empty;
                // Letters at odd indexes are upper-cased and even ones kept: "abcd.txt" becomes
                // "aBcD.txt".
                for (int i = 0; i < baseFileName.Length; i++)
                {
                    if (SupportedSpecialCharactersInFiles.Contains(baseFileName[i]))
                    {
                        fileName += baseFileName[i];
                        if (baseFileName[i] == ExtensionDelimiter)
                        {
                            // Once the first dot is reached, the rest is copied unchanged so the
                            // extension keeps its case.
                            if (baseFileName.Length > i + 1)
                            {
                                fileName += baseFileName.Substring(i + 1);
                            }

                            break;
                        }
                    }
                    else
                    {
                        fileName += i % 2 == 0 ? baseFileName[i].ToString() : baseFileName[i].ToString().ToUpperInvariant();
                    }
                }
            }

            if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpaces) || OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpecialCharacters))
            {
                string[] splitName = new[] { fileName };
                // Tests baseFileName for the dot, but splits the possibly re-cased fileName; this
                // agrees because re-casing keeps every dot.
                if (baseFileName.Contains(ExtensionDelimiter))
                {
                    splitName = fileName.Split(new[] { ExtensionDelimiter }, 2);
                }

                // Inserts at the middle of the name part: "abcd.txt" with spaces becomes "ab
                // cd.txt".
                int insertionPoint = splitName[0].Length / 2;
                if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpaces))
                {
                    splitName[0] = splitName[0].Insert(insertionPoint, " ");
                }

                if (OtherFlags.HasFlag(TestJobFileCreationFlags.HasSpecialCharacters))
                {
                    // Uses the same insertion point as the space, so with both flags the special
                    // characters land before the space.
                    splitName[0] = splitName[0].Insert(insertionPoint, AllSpecialCharacters);
                }

                // Rejoins with one dot, since the split used a limit of 2 and removed only the
                // first dot.
                fileName = splitName.Length > 1 ? splitName[0] + ExtensionDelimiter + splitName[1] : splitName[0];
            }

            return string.IsNullOrWhiteSpace(subdirectory)
                       ? fileName
                       : PathHelper.Combine(true, subdirectory, fileName);
        }
    }
}
