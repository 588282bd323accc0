using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// The search definitions of a job's files, pooled by tag ("normal", "cancel", "failure",
    /// "exclude") and direction. Each SearchPatternsFor... property is the patterns of one pool.
    /// </summary>
    [Serializable]
    public class FileHandlingDefinition
    {
        public const string NormalTag = "normal";
        public const string CancelTag = "cancel";
        public const string FailureTag = "failure";
        public const string ExcludeTag = "exclude";

        private readonly List<FileSearchDefinition> _searchDefinitions = new List<FileSearchDefinition>();

        public void AddSearchDefinition(FileSearchDefinition searchDefinition)
        {
            _searchDefinitions.Add(searchDefinition);
        }

        public void AddSearchDefinition(string searchPattern, FileTransferDirection direction, string tag)
        {
            AddSearchDefinition(new FileSearchDefinition(searchPattern, direction, tag));
        }

        public ReadOnlyCollection<string> GetSearchPatterns(string tag, FileTransferDirection direction)
        {
            return _searchDefinitions
                .Where(d => d.Direction == direction && string.Equals(d.Tag, tag, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.SearchPattern)
                .ToList().AsReadOnly();
        }

        public ReadOnlyCollection<string> SearchPatternsForNormalInputFiles
        {
            get { return GetSearchPatterns(NormalTag, FileTransferDirection.Upload); }
        }

        public ReadOnlyCollection<string> SearchPatternsForCancelInputFiles
        {
            get { return GetSearchPatterns(CancelTag, FileTransferDirection.Upload); }
        }

        public ReadOnlyCollection<string> SearchPatternsForExcludedInputFiles
        {
            get { return GetSearchPatterns(ExcludeTag, FileTransferDirection.Upload); }
        }

        public ReadOnlyCollection<string> SearchPatternsForNormalOutputFiles
        {
            get { return GetSearchPatterns(NormalTag, FileTransferDirection.Download); }
        }

        public ReadOnlyCollection<string> SearchPatternsForFailureOutputFiles
        {
            get { return GetSearchPatterns(FailureTag, FileTransferDirection.Download); }
        }

        public ReadOnlyCollection<string> SearchPatternsForExcludedOutputFiles
        {
            get { return GetSearchPatterns(ExcludeTag, FileTransferDirection.Download); }
        }
    }
}
