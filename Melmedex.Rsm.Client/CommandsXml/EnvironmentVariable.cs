using System.Xml.Linq;
using System.Collections.Generic;

namespace Melmedex.Rsm.Client.CommandsXml
{
    /// <summary>
    /// Class for defining environment variables in a commands.xml file.
    /// </summary>
    public class EnvironmentVariable : IPlatformFilterable, IKeywordFilterable
    {
        private readonly string name;
        private readonly string value;

        private readonly List<string> platformFilters;
        private readonly List<string> keywordFilters;


        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentVariable" /> class.
        /// </summary>
        public EnvironmentVariable(string name, string value, IEnumerable<string> platformFilters, IEnumerable<string> keywordFilters)
        {
            // A null or empty name throws, so every instance always has a usable name attribute.
            if (string.IsNullOrEmpty(name))
                throw new System.ArgumentNullException("name");

            this.name = name;
            this.value = value;

            // The filter sequences are copied, so later changes to the caller's collection do not
            // affect this variable, and null means no filter.
            this.platformFilters = platformFilters == null ? new List<string>() : new List<string>(platformFilters);
            this.keywordFilters = keywordFilters == null ? new List<string>() : new List<string>(keywordFilters);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentVariable" /> class.
        /// </summary>
        public EnvironmentVariable(string name, string value)
            : this(name, value, Platforms.Empty, Keywords.Empty)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentVariable" /> class.
        /// </summary>
        public EnvironmentVariable(string name, string value, IEnumerable<string> platformFilters)
            : this(name, value, platformFilters, Keywords.Empty)
        {
        }

        /// <summary>
        /// Gets the environment variable name
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets the value of the environment variable
        /// </summary>
        public string Value
        {
            get { return value; }
        }

        /// <summary>
        /// Gets the platforms on which this environment variable is valid.
        /// </summary>
        public IEnumerable<string> PlatformFilters
        {
            // A copy is returned so callers cannot change the filters.
            get { return new List<string>(platformFilters); }
        }

        /// <summary>
        /// Gets the string representation of the platform filters for writing to the commands.xml file.
        /// </summary>
        public string PlatformFiltersAsString
        {
            // Filters are joined with '|'; for example winx64 and linx64 give "winx64|linx64".
            get { return string.Join("|", platformFilters.ToArray()); }
        }

        /// <summary>
        /// Gets the keywords for which this environment variable is valid.
        /// </summary>
        public IEnumerable<string> KeywordFilters
        {
            get { return new List<string>(keywordFilters); }
        }

        /// <summary>
        /// Gets the string representation of the keyword filters for writing to the commands.xml file.
        /// </summary>
        public string KeywordFiltersAsString
        {
            get { return string.Join("|", keywordFilters.ToArray()); }
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current Environment Variable.
        /// </summary>
        /// <param name="obj">The object to compare with the current Environment Variable.</param>
        /// <returns>
        /// 	<c>true</c> if the specified object is equal to the current Environment Variable; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var envVar = obj as EnvironmentVariable;
            if (envVar == null)
                return false;

            if (!envVar.Name.Equals(this.Name, System.StringComparison.Ordinal))
                return false;

            // A null Value throws here, because it is dereferenced when the other variable's Value
            // is null.
            if (!envVar.Value.Equals(this.Value, System.StringComparison.Ordinal))
                return false;

            // The counts are compared first, so the paired walks below visit every element of both
            // lists.
            if (envVar.platformFilters.Count != this.platformFilters.Count)
                return false;

            if (envVar.keywordFilters.Count != this.keywordFilters.Count)
                return false;

            // Filters are compared in order, so the same codes listed in a different order are not
            // equal.
            var otherEnumerator = envVar.platformFilters.GetEnumerator();
            var thisEnumerator = this.platformFilters.GetEnumerator();

            while (otherEnumerator.MoveNext() && thisEnumerator.MoveNext())
                if (!otherEnumerator.Current.Equals(thisEnumerator.Current, System.StringComparison.Ordinal))
                    return false;


            otherEnumerator = envVar.keywordFilters.GetEnumerator();
            thisEnumerator = this.keywordFilters.GetEnumerator();

            while (otherEnumerator.MoveNext() && thisEnumerator.MoveNext())
                if (!otherEnumerator.Current.Equals(thisEnumerator.Current, System.StringComparison.Ordinal))
                    return false;

            return true;
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        public override int GetHashCode()
        {
            // This combines the same fields that Equals compares, so equal instances get equal
            // hash codes. A null Value throws here.
            return KeywordFiltersAsString.GetHashCode() + PlatformFiltersAsString.GetHashCode() + Name.GetHashCode() + Value.GetHashCode();
        }

        internal XElement ToXElement()
        {
            // Empty filter lists give null attributes, which XElement ignores, so unfiltered
            // variables carry no platform or keyword attribute.
            XAttribute platfotmAttribute = platformFilters.Count > 0 ? new XAttribute("platform", PlatformFiltersAsString) : null;
            XAttribute keywordAttribute = keywordFilters.Count > 0 ? new XAttribute("keyword", KeywordFiltersAsString) : null;
            
            return new XElement("env", new XAttribute("name", Name), platfotmAttribute, keywordAttribute, Value);
        }
    }
}
