using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Melmedex.Rsm.Client.CommandsXml
{
	/// <summary>
	/// Represents an application that should be launched for the Job.
	/// </summary>
	public class Application : IPlatformFilterable, IKeywordFilterable
	{
		private readonly string value;
		private readonly List<string> platformFilters;
		private readonly List<string> keywordFilters;

		/// <summary>
		/// Creates a new instance of the <see cref="Application"/> class.
		/// </summary>
		/// <param name="value">value of the application to launch.</param>
		/// <param name="platformFilters">Filters for platforms that this application should be launched on.</param>
		/// <param name="keywordFilters">The keywords that this application should be launch for.</param>
		public Application(string value, IEnumerable<string> platformFilters, IEnumerable<string> keywordFilters)
		{
			this.value = value;
			this.platformFilters = new List<string>(platformFilters);
			this.keywordFilters = new List<string>(keywordFilters);
		}

		/// <summary>
		/// Creates a new instance of <see cref="Application"/>.
		/// </summary>
		/// <param name="value">value of the application to launch.</param>
		public Application(string value) : this(value, Platforms.Empty, Keywords.Empty)
		{
		}

		/// <summary>
		/// Creates a new instance of <see cref="Application"/>.
		/// </summary>
		/// <param name="value">value of the application to launch.</param>
		/// <param name="platformFilters">platforms that the value should be launched on.</param>
		public Application(string value, IEnumerable<string> platformFilters) : this(value, platformFilters, Keywords.Empty)
		{
		}

		internal XElement ToXElement()
		{
			var platform = (platformFilters.Count > 0) ? new XAttribute("platform", PlatformFiltersAsString) : null;
			var keyword = (keywordFilters.Count > 0) ? new XAttribute("keyword", KeywordFiltersAsString) : null;
			return new XElement("app", platform, keyword, Value);
		}

		/// <summary>
		/// Gets the value of the application.
		/// </summary>
		public string Value
		{
			get { return value; }
		}

		/// <summary>
		/// Gets the platforms that the application should be launched for.
		/// </summary>
		public IEnumerable<string> PlatformFilters
		{
			get { return new List<string>(platformFilters); }
		}

		/// <summary>
		/// Gets the platforms that the application is supported on as a a filter string.
		/// </summary>
		public string PlatformFiltersAsString
		{
			get { return string.Join(ClauseSeparator.Separator, platformFilters.ToArray()); }
		}

		/// <summary>
		/// Gets the keywords that this application is supported for
		/// </summary>
		public IEnumerable<string> KeywordFilters
		{
			get { return new List<string>(keywordFilters); }
		}

		/// <summary>
		/// Gets the keywords as a filter string
		/// </summary>
		public string KeywordFiltersAsString
		{
			get { return string.Join(ClauseSeparator.Separator, keywordFilters.ToArray()); }
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var applicationObject = obj as Application;
			if (applicationObject == null)
			{
				return false;
			}

			if (!applicationObject.Value.Equals(Value, StringComparison.Ordinal))
			{
				return false;
			}

			if (applicationObject.platformFilters.Count != platformFilters.Count)
			{
				return false;
			}

			if (applicationObject.keywordFilters.Count != keywordFilters.Count)
			{
				return false;
			}

			var thisFilterEnumerator = applicationObject.platformFilters.GetEnumerator();
			var otherFilterEnumerator = platformFilters.GetEnumerator();
			while (thisFilterEnumerator.MoveNext() && otherFilterEnumerator.MoveNext())
			{
				if (!thisFilterEnumerator.Current.Equals(otherFilterEnumerator.Current, StringComparison.Ordinal))
				{
					return false;
				}
			}

			var thisKeywordEnumerator = applicationObject.keywordFilters.GetEnumerator();
			var otherKeywordEnumerator = keywordFilters.GetEnumerator();
			while (thisKeywordEnumerator.MoveNext() && otherKeywordEnumerator.MoveNext())
			{
				if (!thisKeywordEnumerator.Current.Equals(otherKeywordEnumerator.Current, StringComparison.Ordinal))
				{
					return false;
				}
			}

			return true;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return KeywordFiltersAsString.GetHashCode() + PlatformFiltersAsString.GetHashCode() + Value.GetHashCode();
		}
	}
}
