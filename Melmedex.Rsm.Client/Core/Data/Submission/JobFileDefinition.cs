using System;
using System.Diagnostics;
using System.Globalization;

namespace Melmedex.Rsm.Client.Core.Data.Submission
{
    /// <summary>
    /// File definition within a job definition.
    /// </summary>
    /// <remarks>
    /// This is used to defined a input, output, or inquire file with a search pattern.
    /// The search pattern, if it contains wild card characters, is used to determine
    /// the actual file names to be transferred.
    /// </remarks>
    [DebuggerDisplay("SearchPattern: {SearchPattern}")]
    public class JobFileDefinition
    {
        #region Private Variables

        /// <summary>
        /// Reserved tag for specifying the transcript file.
        /// </summary>
        public const string TranscriptTag = "transcript";

        private readonly String _searchPattern;
        private readonly String _tag;

        #endregion

        #region Constructors

        /// <summary>
        /// Create an instance of <see cref="JobFileDefinition" />
        /// </summary>
        /// <param name="searchPattern">Pattern to find the actual files being transferred, e.g. <c>*.txt</c>.</param>
        /// <param name="tag">Optional tag value.</param>
        public JobFileDefinition(String searchPattern, String tag)
        {
            // The tag may be null or empty; only the pattern must be present.
            if (String.IsNullOrEmpty(searchPattern))
                throw new ArgumentNullException("searchPattern");

            _searchPattern = searchPattern;
            _tag = tag;
        }

        /// <summary>
        /// Create an instance of <see cref="JobFileDefinition" /> with an empty <see cref="Tag" />.
        /// </summary>
        /// <param name="searchPattern">Pattern to find the actual files being transferred, e.g. <c>*.txt</c>.</param>
        public JobFileDefinition(String searchPattern)
            : this(searchPattern, string.Empty)
        { }

        #endregion

        #region Public API

        /// <summary>
        /// Pattern to find the actual files being transferred, e.g. <c>*.txt</c>.
        /// </summary>
        public String SearchPattern
        {
            get { return _searchPattern; }
        }

        /// <summary>
        /// Optional tag value.
        /// </summary>
        public String Tag
        {
            get { return _tag; }
        }

        /// <summary>
        /// Tag indicating whether <see cref="Tag" /> has a value or not.
        /// </summary>
        public Boolean HasTag
        {
            get { return !String.IsNullOrEmpty(Tag); }
        }

        #endregion

        /// <summary>
        /// Hash code method overridden to help use within hash tables and collections.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.HasTag)
            {
                // With the tag "b", the pattern "a" hashes as "a+b". An empty tag hashes on the
                // pattern alone, in line with HasTag.
                String combinedKeyAndValue = String.Format(CultureInfo.InvariantCulture, "{0}+{1}", this.SearchPattern, this.Tag);
                return combinedKeyAndValue.GetHashCode();
            }
            else
            {
                return this.SearchPattern.GetHashCode();
            }
        }

        /// <summary>
        /// Equals method overridden to help use within hash tables and collections.
        /// </summary>
        public override Boolean Equals(object obj)
        {
            // A non-JobFileDefinition becomes null, and the typed overload then returns false.
            JobFileDefinition other = obj as JobFileDefinition;
            return Equals(other);
        }

        /// <summary>
        /// Equals method overridden to help use within hash tables and collections.
        /// </summary>
        public Boolean Equals(JobFileDefinition other)
        {
            if (other == null)
                return false;

            if (this.SearchPattern != other.SearchPattern)
                return false;
            if (this.HasTag != other.HasTag)
                return false;
            // A null tag and an empty tag compare unequal here, though both give HasTag false and
            // the same hash code.
            if (this.Tag != other.Tag)
                return false;

            // Everything matches; object is equal
            return true;
        }
    }
}
