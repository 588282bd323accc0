/*
 * A file search pattern with an optional tag, which DataExtensions reads to classify the
 * definition.
 */
using System;
using System.Diagnostics;

namespace Melmedex.Rsm.Web.Data.Inputs
{
    [DebuggerDisplay("SearchPattern: {SearchPattern}")]
    public class FileSearchDefinition : AbstractSerializableData
    {
        /// <summary>
        /// The pattern must be non-empty. The tag may be null or empty, which tag matching treats
        /// as "normal".
        /// </summary>
        public FileSearchDefinition(string searchPattern, string tag)
        {
            if (string.IsNullOrEmpty(searchPattern))
            {
                throw new ArgumentNullException("searchPattern");
            }
            SearchPattern = searchPattern;
            Tag = tag;
        }

        public FileSearchDefinition(string searchPattern)
            : this(searchPattern, string.Empty)
        {}
		public string SearchPattern { get; set; }

		public string Tag { get; set; }

        /// <summary>
        /// Leaves both properties null and performs no pattern check.
        /// </summary>
        public FileSearchDefinition() { }
    }
}
