using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Melmedex.Rsm.Utilities
{
    /// <summary>
    /// Which files of a job are moved, by tag and direction: "normal", "cancel" and "exclude"
    /// patterns for inputs (Upload), "normal", "failure", "cancel" and "exclude" for outputs
    /// (Download); any other tag names a set of inquire files (Download).
    /// </summary>
    [Serializable]
    public class FileHandlingDefinition : AbstractXmlSerializer
    {
        public const string NormalTag = "normal";
        public const string CancelTag = "cancel";
        public const string FailureTag = "failure";
        public const string ExcludeTag = "exclude";
        private const string TopLevelTag = "FileHandlingDefinition";
        private static readonly string[] ReservedTags = { NormalTag, CancelTag, ExcludeTag, FailureTag };

        // (tag, direction) -> search patterns, kept in insertion order
        private readonly List<Tuple<string, FileTransferDirection, string>> _patterns =
            new List<Tuple<string, FileTransferDirection, string>>();

        public FileHandlingDefinition() : this(true, true)
        {
        }

        public FileHandlingDefinition(bool automaticInputs, bool automaticOutputs)
        {
            AutomaticInputs = automaticInputs;
            AutomaticOutputs = automaticOutputs;
        }

        public bool AutomaticInputs { get; set; }

        public bool AutomaticOutputs { get; set; }

        public ReadOnlyCollection<string> SearchPatternsForNormalInputFiles => GetSearchPatterns("normal", FileTransferDirection.Upload);
        public ReadOnlyCollection<string> SearchPatternsForCancelInputFiles => GetSearchPatterns("cancel", FileTransferDirection.Upload);
        public ReadOnlyCollection<string> SearchPatternsForExcludedInputFiles => GetSearchPatterns("exclude", FileTransferDirection.Upload);
        public ReadOnlyCollection<string> SearchPatternsForNormalOutputFiles => GetSearchPatterns("normal", FileTransferDirection.Download);
        public ReadOnlyCollection<string> SearchPatternsForFailureOutputFiles => GetSearchPatterns("failure", FileTransferDirection.Download);
        public ReadOnlyCollection<string> SearchPatternsForCancelOutputFiles => GetSearchPatterns("cancel", FileTransferDirection.Download);
        public ReadOnlyCollection<string> SearchPatternsForExcludedOutputFiles => GetSearchPatterns("exclude", FileTransferDirection.Download);

        /// <summary>The tags of inquire files (the non-reserved download tags).</summary>
        public ReadOnlyCollection<string> InquireTags =>
            _patterns.Where(p => p.Item2 == FileTransferDirection.Download && !IsReservedTag(p.Item1))
                .Select(p => p.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList().AsReadOnly();

        public static bool IsReservedTag(string tag)
        {
            return ReservedTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Adds a search pattern under a tag for one direction.</summary>
        public void AddSearchPattern(string tag, FileTransferDirection direction, string pattern)
        {
            _patterns.Add(Tuple.Create(tag, direction, pattern));
        }

        public void AddSearchDefinition(FileSearchDefinition searchDefinition)
        {
            AddSearchPattern(searchDefinition.Tag, searchDefinition.Direction, searchDefinition.SearchPattern);
        }

        public void AddSearchDefinition(string searchPattern, FileTransferDirection direction, string tag)
        {
            AddSearchPattern(tag, direction, searchPattern);
        }

        public ReadOnlyCollection<string> GetSearchPatternsForInquireFiles(string tag)
        {
            return GetSearchPatterns(tag, FileTransferDirection.Download);
        }

        /// <summary>
        /// Whether the files uploaded for a job are recorded, so that only new or changed files go back.
        /// </summary>
        public bool TrackUploadedFiles { get; set; } = true;

        /// <summary>
        /// Whether the transferred files may still change while being read (a size mismatch is then only noted).
        /// </summary>
        public bool VolatileFiles { get; set; }

        /// <summary>
        /// Whether the client directory's contents are recorded before the job runs (when no transfer is needed).
        /// </summary>
        public bool SnapshotInitialDirectoryContents { get; set; }

        /// <summary>
        /// Search patterns of every tag in the given direction except the exclusions.
        /// </summary>
        public ReadOnlyCollection<string> GetAllSearchPatterns(FileTransferDirection direction)
        {
            return _patterns.Where(p => p.Item2 == direction && !string.Equals(p.Item1, ExcludeTag, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Item3).Distinct().ToList().AsReadOnly();
        }

        public ReadOnlyCollection<string> GetSearchPatterns(string tag, FileTransferDirection direction)
        {
            return GetSearchPatterns(new[] { tag }, direction);
        }

        public ReadOnlyCollection<string> GetSearchPatterns(IEnumerable<string> tags, FileTransferDirection direction)
        {
            var tagList = tags.ToList();
            return _patterns.Where(p => p.Item2 == direction && tagList.Contains(p.Item1, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Item3).Distinct().ToList().AsReadOnly();
        }

        protected override string TopLevelXmlTag => TopLevelTag;

        public override void FromTopLevelXmlNode(XmlNode xmlNode)
        {
            _patterns.Clear();
            XmlAttribute attribute = xmlNode.Attributes?["automaticInputs"];
            if (attribute != null) AutomaticInputs = bool.Parse(attribute.Value);
            attribute = xmlNode.Attributes?["automaticOutputs"];
            if (attribute != null) AutomaticOutputs = bool.Parse(attribute.Value);
            foreach (XmlNode node in xmlNode.SelectNodes("file"))
            {
                var direction = (FileTransferDirection)Enum.Parse(typeof(FileTransferDirection), node.Attributes["direction"].Value);
                AddSearchPattern(node.Attributes["tag"].Value, direction, node.InnerText);
            }
        }

        public override void ToXmlWriter(XmlTextWriter xml)
        {
            xml.WriteStartElement(TopLevelTag);
            xml.WriteAttributeString("version", "1");
            xml.WriteAttributeString("automaticInputs", AutomaticInputs.ToString(CultureInfo.InvariantCulture));
            xml.WriteAttributeString("automaticOutputs", AutomaticOutputs.ToString(CultureInfo.InvariantCulture));
            foreach (var pattern in _patterns)
            {
                xml.WriteStartElement("file");
                xml.WriteAttributeString("tag", pattern.Item1);
                xml.WriteAttributeString("direction", pattern.Item2.ToString());
                xml.WriteString(pattern.Item3);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
    }
}
