using System;
using System.Globalization;
using System.Linq;

namespace Melmedex.Rsm.ClusterIntegration.ProcessSupport
{
  internal static class ProcessOutputUtilities
  {
    /// <summary>
    /// Matched case-insensitively, because lines are upper-cased before comparing; the prefix
    /// itself is already upper case.
    /// </summary>
    internal const string RsmVariableDefinitionPrefix = "!RSM_DEFINE";
    internal const char VariableKeyValueSeparator = '=';

    internal static string KeyValueToRsmStdoutVariableFormat(Tuple<string, string> variable)
    {
      return KeyValueToRsmStdoutVariableFormat(variable.Item1, variable.Item2);
    }

    internal static string KeyValueToRsmStdoutVariableFormat(string key, string value)
    {
      // Example: key "A", value "1" gives "!RSM_DEFINE A=1".
      return RsmVariableDefinitionPrefix + " " + key + VariableKeyValueSeparator + value;
    }
    
    internal static bool IsLineVariableDefintion(string line)
    {
      if (String.IsNullOrEmpty(line))
      {
        return false;
      }

      return line.ToUpper(CultureInfo.InvariantCulture).StartsWith(RsmVariableDefinitionPrefix, StringComparison.Ordinal);
    }

    internal static Tuple<string, string> ParseVariableDefinitionLine(string line)
    {
      if (String.IsNullOrEmpty(line))
      {
        throw new ArgumentNullException("line");
      }

      if (!line.ToUpper(CultureInfo.InvariantCulture).StartsWith(RsmVariableDefinitionPrefix, StringComparison.Ordinal))
      {
        throw new InvalidOperationException("Invalid variable definition format : " + line);
      }

      // The key is everything between the prefix and the first '='; for "!RSM_DEFINE A=x=y" the
      // parts are " A", "x", "y".
      string[] parts = line.Substring(RsmVariableDefinitionPrefix.Length, line.Length - RsmVariableDefinitionPrefix.Length).Split(VariableKeyValueSeparator);
      // A line with no '=' has only one part and is rejected.
      if (parts.Length < 2)
      {
        throw new InvalidOperationException("Invalid variable definition format : " + line);
      }

      // The variable value is allowed to contain the VariableKeyValueSeparator symbol
      // In order to capture the complete variable value in this case, the parts are enumerated to capture the complete value
      string value = parts[1];
      if (parts.Length > 2)
      {
        // Rejoins the parts after the first with '=', so the value above becomes "x=y".
        value = parts.Skip(2).Aggregate(value, (acc, item) => acc + VariableKeyValueSeparator + item);
      }
      // Key and value are trimmed, so "A = 1" parses as ("A", "1").
      return new Tuple<string, string>(parts[0].Trim(), value.Trim());
    }
  }
}
