using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities
{
	public static class EnvironmentVariableUtilities
	{
		/// <summary>
		/// Add environment variable to a dictionary of environment variables.
		/// </summary>
		/// <param name="name">Environment variable name to add</param>
		/// <param name="dictionary">Dictionary to add it to</param>
		public static void AddVariableToDictionaryIfDefined(string name, IDictionary<string, string> dictionary, bool overwrite = false, bool skipIfDefined = false)
		{
			// An unset or empty variable is skipped. For an existing key, overwrite wins over
			// skipIfDefined; with neither set, the call throws.
			string variableValue = Environment.GetEnvironmentVariable(name);
			if (!string.IsNullOrEmpty(variableValue))
			{
				if (dictionary.ContainsKey(name))
				{
					if (overwrite)
					{
						dictionary[name] = variableValue;
					}
					else if (!skipIfDefined)
					{
						throw new InvalidOperationException("Variable is already defined in the dictionary : " + name);
					}
				}
				else
				{
					dictionary.Add(name, variableValue);
				}
			}
		}
        /// <summary>
        /// These characters end an unclosed $NAME. Letters, digits and '_' are not listed, so
        /// "$JOB_DIR/x" reads the name "JOB_DIR". '$' and '%' are listed, so either one also ends a
        /// name.
        /// </summary>
        private const string LinuxVariableDelimiters = "~`@#$%^&*()-+=|\\}{][\"':;?/.,>< ";
        private static readonly HashSet<char> LinuxVariableDelimiterHashSet = new HashSet<char>(LinuxVariableDelimiters.ToCharArray());
        public static string ExpandVariablesAndEnvironmentVariables(string str)
        {
            // Keys are compared case-sensitively here, even though Windows treats variable names
            // case-insensitively.
            var environment = new Dictionary<string,string>();
            foreach (System.Collections.DictionaryEntry item in Environment.GetEnvironmentVariables())
            {
                environment.Add((string)item.Key, (string)item.Value);
            }
            return ExpandVariablesAndEnvironmentVariables(str, environment);
        }

        /// <summary>
        /// Static method to expand the passed string: variables defined within % or $ will be replaced, first by the
        /// values in the supplied environment and then by the machine environment variables. 
        /// </summary>
        /// <param name="str">String to be parsed for Checks for % ... % or $ ... $ patterns</param>
        /// <param name="variables">Environment to pass to retrieve % or $ variable values instead of the machine environment variables</param>
        /// <returns>Returns passed string with variables included in % or $ expanded</returns>
        /// <remarks>
        /// The process is to replace the %A% or $A$ with B where A is the variable name extracted from string progress 
        /// and B is the variables value obtain from our variables if not found then from the machine environment. There 
        /// are exceptions to this general rule
        ///    1) If the variable defined in the environment has a null/empty value (B).
        ///    2) If the variable is not defined in the called environment.
        ///       i) LINUX:  A $ has no ending $ so for instance, "A$B_$C" the variable would be "B_" that would be replaced
        ///          with the value defined in the environment or left as is.
        ///       ii) WINDOWS:  An orphaned % is left as is and the shell in the job has the option "setlocal"
        ///     In these cases we purposefully let our variable A be in our result using different escapes for linux and windows.  
        ///     We do this so that the shell script would process it as an environment variable or we allow the script to fail informing
        ///     the user they have a bad environment.
        /// </remarks>
        public static string ExpandVariablesAndEnvironmentVariables(string str, IDictionary<string, string> variables)
        {
            if (null == str)
                throw new ArgumentNullException("str");
            if (null == variables)
                throw new ArgumentNullException("variables");
            // Empty input is returned as is; other input is scanned once, left to right.
            if (str == string.Empty)
                return str;

            StringBuilder expandedString = new StringBuilder();
            bool inVarDef = false;
            int startIdx = 0;
            bool linuxStyleVariableDefinition = false;
            for (int idx = 0; idx < str.Length; ++idx)
            {
                if (!inVarDef)
                {
                    // '$' opens a Linux-style name ended by any delimiter. '%' opens a
                    // Windows-style name ended only by the next '%'.
                    if (str[idx] == '$' || str[idx] == '%')
                    {
                        inVarDef = true;
                        startIdx = idx;
                        linuxStyleVariableDefinition = str[idx] == '$';
                        continue;
                    }
                    else
                    {
                        expandedString.Append(str[idx]);
                    }
                }
                if (inVarDef)
                {
                    // Due to foil of linux and windows having different rules for variables the handling is messy
                    // On linux we are missing starting var but a terminating % indicates missing the start
                    bool previouslyMissingStartingToken = false;
                    int offset = 0;
                    if (linuxStyleVariableDefinition)
                    {
                        // Need to handle the case where the end $ is not reached because lack of a matching $ or we are at the end of the string.  In these cases
                        // break from the following if so the rest of the code handles the final string.
                        if (LinuxVariableDelimiterHashSet.Contains(str[idx]) || idx == str.Length - 1)
                        {
                            if (str[idx] == '%')
                            {
                                // Previously we did not have a leading $ for the variable we were evaluating so this is the start of the next variable
                                // breaking processing
                                previouslyMissingStartingToken = true;
                            }

                            // Therefore (if we hit the end of our string on a non-delimiter we have to increase the substring by 1 so we include the last character)
                            offset = idx == str.Length-1 && !LinuxVariableDelimiterHashSet.Contains(str[idx]) ? 1 : 0;
                            inVarDef = false;
                        }
                        else
                        {
                            // If we are using linux process continue looking for the ending $
                            continue;
                        }
                    }
                    else if (str[idx] != '%')
                    {
                        // If we are using windows, process continue looking for the ending %
                        continue;
                    }
                    else
                    {
                        // Found a closing relevant token, %
                        inVarDef = false;
                    }

                    // Obtain the variable named that was deliminated in %/$ $/%
                    string variableName = str.Substring(startIdx + 1, (idx - (startIdx + 1) + offset));

                    // First check our provided variables for the value (which can be null or empty) to expain this variableName 
                    // 1. Found in the provided dictionary expand it
                    // 2. Not Found in the provided dictionary, try searching the current environment and expand
                    // 3. If not found in either case keep the variable name as is for the script to handle
                    string value;
                    bool foundValue = false;
                    // A key in the supplied dictionary counts as found even with a null or empty
                    // value, which then expands to nothing. The process environment counts only a
                    // non-empty value.
                    if (variables.TryGetValue(variableName, out value))
                    {
                        expandedString.Append(value);
                        foundValue = true;
                    }
                    else
                    {
                        // Not found in the supplied set of variables, look in the environment
                        value = Environment.GetEnvironmentVariable(variableName);
                        if (!string.IsNullOrEmpty(value))
                        {
                            expandedString.Append(value);
                            foundValue = true;
                        }
                    }
                    // If we found our variable appended substring is now replaced by it's value
                    // If we did not find our variable we append the original missing $/%, and variable name, in our final string.
                    if (!foundValue)
                    {
                        // Unresolved names keep their opening token, e.g. "%A%" stays "%A%" and
                        // "$A/" stays "$A/", so a shell can still expand them later.
                        expandedString.Append(str[startIdx] + variableName);
                    }
                    // For a Linux name, the delimiter that ended it is copied whether or not the
                    // name was found, including a closing '$'. With A=x, "$A/b" gives "x/b".
                    // Nothing is copied when the name ended at the string's end or at '%'.
                    if ((linuxStyleVariableDefinition && offset <= 0) && !previouslyMissingStartingToken)
                    {
                        // Linux style (offset = 0 and previouslyMissingStartingToken = false)
                        // We only remove the ending $ if the env variable was found
                        expandedString.Append(str[idx]);
                    }
                    else if (!linuxStyleVariableDefinition && !foundValue)
                    {
                        // Windows style, only keep the ending % if the env variable was not found
                        expandedString.Append('%');
                    }
                    // With "$A%B%", the '%' that ended A is scanned again and opens "%B%".
                    if (previouslyMissingStartingToken)
                    {
                        // Decrement the idx so we process the first linux variable delimiter as the starting token for the next variable.
                        --idx;
                    }
                }
            }
            // An unclosed token is copied verbatim from its opening character, so "50% done" comes
            // back unchanged.
            if (inVarDef)
            {
                // We had an open variable token that we did not process.
                expandedString.Append(str.Substring(startIdx, str.Length - startIdx));
            }
            return expandedString.ToString();
        }

		/// <summary>
		/// Add environment variable to dictionary of environment variables.
		/// </summary>
		/// <param name="dictionary">Dictionary to add environment variable to.</param>
		/// <param name="variableName">Environment variable to add.</param>
		/// <param name="skipIfAlreadyInDictionary">If true, don't reset variable if already defined in dictionary.</param>
		/// <param name="skipIfEnvironmentVariableNotDefined">If true, don't add variable if undefined in environment.</param>
		public static void AddEnvironmentVariableToDictionary(
								 IDictionary<String, string> dictionary,
								 string variableName,
								 bool skipIfAlreadyInDictionary,
								 bool skipIfEnvironmentVariableNotDefined
				 )
		{
			// The skip check runs first, so an existing key is kept even when the environment
			// variable is missing. An unset or empty variable throws unless
			// skipIfEnvironmentVariableNotDefined is set. Otherwise the value replaces any
			// existing entry.
			if (skipIfAlreadyInDictionary && dictionary.ContainsKey(variableName))
			{
				return;
			}

			string variableValue = Environment.GetEnvironmentVariable(variableName);
			if (string.IsNullOrEmpty(variableValue))
			{
				if (skipIfEnvironmentVariableNotDefined)
				{
					return;
				}
				throw new InvalidOperationException(
					SystemMessage.Format("Expected, {0}, to be a defined Environment Variable.  However, it was not defined", variableName));
			}

			dictionary[variableName] = variableValue;
		}

		/// <summary>
		/// Add a mapping of name/value to a dictionary
		/// </summary>
		/// <param name="environment">Environment dictionary to add to</param>
		/// <param name="variableName">Name</param>
		/// <param name="value">Value</param>
		/// <param name="overWrite"></param>
		public static void AddVariableToEnvironment(IDictionary<string, string> environment, string variableName, string value, bool overWrite)
		{
			if (environment == null)
				throw new ArgumentNullException("environment");
			// An existing key without overWrite is left unchanged, without error.
			if (environment.Keys.Contains(variableName))
			{
				if (overWrite)
				{
					environment[variableName] = value;
				}
			}
			else
			{
				environment.Add(variableName, value);
			}
		}

		/// <summary>
		/// Convenient method to add an IDictionary to a StringDictionary, assumes that an overwrite to dictionaryToAddTo should
		/// be done if a duplicate key is found.
		/// </summary>
		/// <param name="dictionaryToAddTo"></param>
		/// <param name="other"></param>
		public static void AddDictionaryToDictionary(StringDictionary dictionaryToAddTo,
										 System.Collections.IDictionary other)
		{
			// Keys and values go through ToString, so a null value throws NullReferenceException.
			// Two keys with the same text throw before anything is added. Duplicates in the target
			// are always overwritten.
			AddDictionaryToDictionary(dictionaryToAddTo,
					other.Cast<System.Collections.DictionaryEntry>().ToDictionary(entry => entry.Key.ToString(), entry => entry.Value.ToString()),
					true);
		}

		/// <summary>
		/// Convenient method to add an IDictionary to a StringDictionary
		/// </summary>
		/// <param name="dictionaryToAddToo"></param>
		/// <param name="other"></param>
		/// <param name="overwriteWhenDuplicateKeyFound"></param>
		public static void AddDictionaryToDictionary(StringDictionary dictionaryToAddToo,
										 IEnumerable<KeyValuePair<String, String>> other,
										 bool overwriteWhenDuplicateKeyFound)
		{
			AddDictionaryToDictionary(dictionaryToAddToo, other, overwriteWhenDuplicateKeyFound, true);
		}



		public static void AddDictionaryToDictionary(StringDictionary dictionaryToAddToo,
										 IEnumerable<KeyValuePair<String, String>> other,
										 bool overwriteWhenDuplicateKeyFound,
										 bool throwOnDuplicateKey
										 )
		{
			foreach (var entry in other)
			{
				// StringDictionary keys are case-insensitive, so "Path" and "PATH" count as the
				// same key.
				if (dictionaryToAddToo.ContainsKey(entry.Key))
				{
					// With both flags false, a duplicate is skipped and the existing value kept.
					if (overwriteWhenDuplicateKeyFound)
					{
						dictionaryToAddToo[entry.Key] = entry.Value;
					}
					else if (throwOnDuplicateKey)
					{
						throw new InvalidOperationException(Message.Format("Variable is already defined : {0}", entry.Key));
					}
				}
				else
				{
					dictionaryToAddToo.Add(entry.Key, entry.Value);
				}
			}
		}

		/// <summary>
		/// Convenient method to add an IDictionary of any type to another IDictionary
		/// </summary>
		/// <param name="dictionaryToAddToo"></param>
		/// <param name="other"></param>
		public static void AddDictionaryToDictionary<T>(IDictionary<string, T> dictionaryToAddToo,
										 IEnumerable<KeyValuePair<String, T>> other)
		{
			// Never overwrites, and throws on the first duplicate key. Entries added before it
			// stay.
			AddDictionaryToDictionary<T>(dictionaryToAddToo, other, false);
		}

		/// <summary>
		/// Convenient method to add an IDictionary of any type to another IDictionary
		/// </summary>
		/// <param name="dictionaryToAddToo"></param>
		/// <param name="other"></param>
		/// <param name="overwriteWhenDuplicateKeyFound"></param>
		public static void AddDictionaryToDictionary<T>(IDictionary<string, T> dictionaryToAddToo,
										 IEnumerable<KeyValuePair<String, T>> other,
										 bool overwriteWhenDuplicateKeyFound)
		{
			AddDictionaryToDictionary<T>(dictionaryToAddToo, other, overwriteWhenDuplicateKeyFound, true);
		}

		/// <summary>
		/// Convenient method to add an IDictionary of any type to another IDictionary
		/// </summary>
		/// <param name="dictionaryToAddToo"></param>
		/// <param name="other"></param>
		/// <param name="overwriteWhenDuplicateKeyFound"></param>
		/// <param name="throwOnDuplicateKey"></param>
		public static void AddDictionaryToDictionary<T>(IDictionary<string, T> dictionaryToAddToo,
										 IEnumerable<KeyValuePair<String, T>> other,
										 bool overwriteWhenDuplicateKeyFound,
										 bool throwOnDuplicateKey
										 )
		{
			foreach (var entry in other)
			{
				// Key matching follows dictionaryToAddToo's own comparer.
				if (dictionaryToAddToo.ContainsKey(entry.Key))
				{
					if (overwriteWhenDuplicateKeyFound)
					{
						dictionaryToAddToo[entry.Key] = entry.Value;
					}
					else if (throwOnDuplicateKey)
					{
						throw new InvalidOperationException(Message.Format("Variable is already defined : {0}", entry.Key));
					}
				}
				else
				{
					dictionaryToAddToo.Add(entry.Key, entry.Value);
				}
			}
		}

		/// <summary>
		/// Returns the python executable, as defined by dictionary or machine environment.
		/// </summary>
		/// <param name="environment"></param>
		/// <returns></returns>
		public static string GetRsmPythonExeFromEnvironment(IDictionary<string, string> environment)
		{
			string pythonExeActual;
			try
			{
				// A dictionary entry wins even when empty; the environment is then not consulted,
				// and the check below throws.
				if (environment != null && environment.ContainsKey("RSM_PYTHON_EXE"))
				{
					pythonExeActual = environment["RSM_PYTHON_EXE"];
				}
				else
				{
					pythonExeActual = Environment.GetEnvironmentVariable("RSM_PYTHON_EXE");
				}
			}
			catch (Exception e)
			{
				LogService.Info(e.ToFullStackTrace());
				throw;
			}
			// An unset or blank value, or a path to a missing file, is logged and then throws
			// InvalidOperationException.
			if (string.IsNullOrWhiteSpace(pythonExeActual) || !File.Exists(pythonExeActual))
			{
				var errMessage = "Unable to locate our python executable at expected location of : " + pythonExeActual ?? "";
				LogService.Info(errMessage);
				throw new InvalidOperationException("Unable to locate our python executable at expected location of : " + pythonExeActual ?? "");
			}

			return pythonExeActual;
		}
        
    }
}
