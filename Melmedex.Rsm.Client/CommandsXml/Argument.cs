using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Melmedex.Rsm.Client.CommandsXml
{
	/// <summary>
	/// Represents an argument or arguments that should be launched for the command.
	/// </summary>
	public class Argument : IPlatformFilterable, IKeywordFilterable, IEnvironmentVariableFilterable
	{
		private readonly string value;
		private readonly List<string> platformFilters;
		private readonly List<string> keywordFilters;
		private readonly List<KeyValuePair<string, string>> environmentVariableFilters;

		/// <summary>
		/// Creates a new instance of <see cref="Argument"/>.
		/// </summary>
		/// <param name="value">The value of the argument.</param>
		/// <param name="platformFilters">Filters for platforms that this argument should be passed for.</param>
		/// <param name="keywordFilters">Filters for keywords that this argument should be passed for.</param>
		/// <param name="environmentVariableFilters">Filter for environment variable that this argument should be passed for</param>
		public Argument(string value, IEnumerable<string> platformFilters, IEnumerable<string> keywordFilters, IEnumerable<KeyValuePair<string, string>> environmentVariableFilters)
		{
			this.value = value;
			this.platformFilters = new List<string>(platformFilters);
			this.keywordFilters = new List<string>(keywordFilters);
			this.environmentVariableFilters = new List<KeyValuePair<string, string>>(environmentVariableFilters);
		}

		/// <summary>
		/// Constructs an instance of the <see cref="Argument"/> class
		/// </summary>
		/// <param name="value">value of the argument</param>
		public Argument(string value) : this(value, Platforms.Empty, Keywords.Empty, EnvironmentVariables.Empty)
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="Argument"/> class
		/// </summary>
		/// <param name="value">value of the argument.</param>
		/// <param name="platformFilters">filter for platforms that this should be passed for.</param>
		public Argument(string value, IEnumerable<string> platformFilters) : this(value, platformFilters, Keywords.Empty, EnvironmentVariables.Empty)
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="Argument"/> class
		/// </summary>
		/// <param name="value">value of the argument.</param>
		/// <param name="platformFilters">filter for platforms that this should be passed for.</param>
		/// <param name="keywordFilters">filter for keywords that this should be passed for.</param>
		public Argument(string value, IEnumerable<string> platformFilters, IEnumerable<string> keywordFilters) : this(value, platformFilters, keywordFilters, EnvironmentVariables.Empty)
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="Argument"/> class
		/// </summary>
		/// <param name="value">value of the argument.</param>
		/// <param name="platformFilters">filter for platforms that this should be passed for.</param>
		/// <param name="environmentVariableFilters">filter for environment variables that this argument should be passed for</param>
		public Argument(string value, IEnumerable<string> platformFilters, IEnumerable<KeyValuePair<string, string>> environmentVariableFilters) : this(value, platformFilters, Keywords.Empty, environmentVariableFilters)
		{
		}

		/// <summary>
		/// Constructs an instance of the <see cref="Argument"/> class
		/// </summary>
		/// <param name="value">value of the argument.</param>
		/// <param name="environmentVariableFilters">filter for environment variables that this should be passed for.</param>
		public Argument(string value, IEnumerable<KeyValuePair<string, string>> environmentVariableFilters) : this(value, Platforms.Empty, Keywords.Empty, environmentVariableFilters)
		{
		}

		internal XElement ToXElement()
		{
			var platform = (platformFilters.Count > 0) ? new XAttribute("platform", PlatformFiltersAsString) : null;
			var keyword = (keywordFilters.Count > 0) ? new XAttribute("keyword", KeywordFiltersAsString) : null;
			if (environmentVariableFilters.Count == 0)
			{
				return new XElement("arg", platform, keyword, Value);
			}
			var environment = environmentVariableFilters.Select(delegate (KeyValuePair<string, string> envVarFilter)
			{
				var name = new XAttribute("name", envVarFilter.Key);
				return new XElement("env", name, envVarFilter.Value);
			});

			var argVal = new XElement("argval", Value);
			return new XElement("arg", platform, keyword, environment, argVal);
		}

		/// <summary>
		/// Gets the value of the argument.
		/// </summary>
		public string Value
		{
			get { return value; }
		}

		/// <summary>
		/// Gets the platforms that this argument is passed for.
		/// </summary>
		public IEnumerable<string> PlatformFilters
		{
			get { return new List<string>(platformFilters); }
		}

		/// <summary>
		/// Gets the platforms that this argument is passed for as a filter string.
		/// </summary>
		public string PlatformFiltersAsString
		{
			get { return string.Join(ClauseSeparator.Separator, platformFilters.ToArray()); }
		}

		/// <summary>
		/// Gets the keywords that this argument is supported for.
		/// </summary>
		public IEnumerable<string> KeywordFilters
		{
			get { return new List<string>(keywordFilters); }
		}

		/// <summary>
		/// Gets the keywords that this argument is supported for as a filter string.
		/// </summary>
		public string KeywordFiltersAsString
		{
			get { return string.Join(ClauseSeparator.Separator, keywordFilters.ToArray()); }
		}

		/// <inheritdoc/>
		public IEnumerable<KeyValuePair<string, string>> EnvironmentVariableFilters
		{
			get { return new List<KeyValuePair<string, string>>(environmentVariableFilters); }
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var argumentObject = obj as Argument;
			if (argumentObject == null)
			{
				return false;
			}

			if (!argumentObject.Value.Equals(Value, StringComparison.Ordinal))
			{
				return false;
			}

			if (argumentObject.platformFilters.Count != platformFilters.Count)
			{
				return false;
			}

			if (argumentObject.keywordFilters.Count != keywordFilters.Count)
			{
				return false;
			}

			if (argumentObject.environmentVariableFilters.Count != environmentVariableFilters.Count)
			{
				return false;
			}

			var thisFilterEnumerator = argumentObject.platformFilters.GetEnumerator();
			var otherFilterEnumerator = platformFilters.GetEnumerator();
			while (thisFilterEnumerator.MoveNext() && otherFilterEnumerator.MoveNext())
			{
				if (!thisFilterEnumerator.Current.Equals(otherFilterEnumerator.Current, StringComparison.Ordinal))
				{
					return false;
				}
			}

			var thisKeywordEnumerator = argumentObject.keywordFilters.GetEnumerator();
			var otherKeywordEnumerator = keywordFilters.GetEnumerator();
			while (thisKeywordEnumerator.MoveNext() && otherKeywordEnumerator.MoveNext())
			{
				if (!thisKeywordEnumerator.Current.Equals(otherKeywordEnumerator.Current, StringComparison.Ordinal))
				{
					return false;
				}
			}

			var thisEnvVarFilt = argumentObject.environmentVariableFilters.GetEnumerator();
			var otherEnvVarFilt = environmentVariableFilters.GetEnumerator();
			while (thisEnvVarFilt.MoveNext() && otherEnvVarFilt.MoveNext())
			{
				if (!thisEnvVarFilt.Current.Key.Equals(otherEnvVarFilt.Current.Key, StringComparison.Ordinal))
				{
					return false;
				}
				if (!thisEnvVarFilt.Current.Value.Equals(otherEnvVarFilt.Current.Value, StringComparison.Ordinal))
				{
					return false;
				}
			}

			return true;
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return KeywordFiltersAsString.GetHashCode() + PlatformFiltersAsString.GetHashCode() + environmentVariableFilters.Count + Value.GetHashCode();
		}
	}
}
