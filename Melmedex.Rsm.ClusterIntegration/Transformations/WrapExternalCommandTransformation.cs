using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using Melmedex.Rsm.ClusterIntegration.ExternalOperations;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// Implementation of an IExternalOperationTransformation.  Expects transformation data of type IExternalCommandTransformationData.
	/// This operation builds a new command.  The application must be the wrappable application.
	/// It synthasizes a new application and new arguments while saving the original application and arguments as environment
	/// variables for use in the new application and new arguments strings.
	/// The new application and arguments are then expanded.
	/// </summary>
	internal class WrapExternalCommandTransformation : IExternalOperationTransformation
	{
		// Methods
		public IExternalOperationData Transform(IExternalOperationData operationData, IExternalOperationTransformationData transformationData,
			IDictionary<string, string> variables)
		{
			if (operationData == null)
			{
				throw new ArgumentNullException("operationData");
			}

			IExternalCommandData externalCommandData = operationData as IExternalCommandData;
			if (externalCommandData == null)
			{
				throw new ArgumentException("This class only supports transformation of IExternalCommandData");
			}

			IExternalCommandTransformationData nativeTransformationData = transformationData as IExternalCommandTransformationData;
			if (nativeTransformationData == null)
			{
				throw new ArgumentException("This class only supports transformation data of type IProtocolCommandTransformationData");
			}

			string expandedOriginalApplication = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				externalCommandData.Application, variables);
			string expandedOriginalArguments = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				externalCommandData.Arguments, variables);

			// Trim all whitespace around the arguments and application
			expandedOriginalApplication = expandedOriginalApplication.TrimStart().TrimEnd();
			expandedOriginalArguments = expandedOriginalArguments.TrimStart().TrimEnd();

            // Remap the original application before it is wrapped
            expandedOriginalApplication = Remap(expandedOriginalApplication, nativeTransformationData.RemapInformation, variables, transformationData.TargetPlatform, RemapScope.OriginalApplication);

            // Remap original arguments before they are used in the wrapper variable
            expandedOriginalArguments = Remap(expandedOriginalArguments, nativeTransformationData.RemapInformation, variables, transformationData.TargetPlatform, RemapScope.OriginalArguments);

			// Create two environment variables, one for the original application and one for the original arguments
			Dictionary<string, string> newVariableDictionary = new Dictionary<string, string>(variables);
			// Add throws if the caller's variables already define either name, so these two names
			// are reserved.
			newVariableDictionary.Add("RSM_HPC_APPLICATION", expandedOriginalApplication);
			newVariableDictionary.Add("RSM_HPC_ARGUMENTS", expandedOriginalArguments);

			// Now create the desired program definition with the original programs and arguments as environment variables
			string metaApplication = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				nativeTransformationData.Application, newVariableDictionary);
			string metaArguments = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				nativeTransformationData.Arguments, newVariableDictionary);

            // Remap the meta arguments leaving the application alone
            metaArguments = Remap(metaArguments, nativeTransformationData.RemapInformation, variables, transformationData.TargetPlatform, RemapScope.EntirePostTransformedArguments);

			// Concat the output lists
			IEnumerable<string> preAndPostTransformationOutputVariables = operationData.ExpectedOutputVariables.Concat(transformationData.ExpectedOutputVariables);

			// Create a new programDefinition using the passed in data, except the application is our prefix application
			ExternalCommandData newCommandData =
				new ExternalCommandData(operationData.DisplayName, metaApplication, metaArguments,
										ExternalOperationType.Process,
										preAndPostTransformationOutputVariables, // Add the custom output variables
										operationData.MustRemainLocal, operationData.AlwaysRun, false, operationData.SquelchErrors);

			return newCommandData;
		}

		/// <summary>
		/// Remaps the specified value.
		/// </summary>
		/// <param name="value">String in which a portion should be replaced.</param>
		/// <param name="remapInformation">Information describing what to essentially search and replace.</param>
		/// <param name="variables">Variables used in the remapping.</param>
		/// <param name="targetPlatform">Target operation system platform.</param>
        /// <param name="targetScope">The scope in which the remaps are specified.</param>
		/// <returns>Remapped value.</returns>
		internal static string Remap(string value, ReadOnlyCollection<RemapValue> remapInformation, 
			IDictionary<string, string> variables, Platform targetPlatform, RemapScope targetScope)
		{
            string expandedRemap, expandedRemapNewValue, remappedValue;

			// Remaps run in list order, and each one works on the output of the one before, so an
			// earlier replacement can create or remove a match for a later one.
			foreach (RemapValue remap in remapInformation)
			{
                // A remap is used only when its scope flags overlap the scope being remapped.
                if ((remap.Scope & targetScope) == 0)
                {
                    continue;
                }

                expandedRemap = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(remap.Value, variables);
                expandedRemapNewValue = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(remap.NewValue, variables);

				// A plain remap is a case-sensitive text replacement with no slash fixing.
				if (!remap.IsPath)
				{
					value = value.Replace(expandedRemap, expandedRemapNewValue);
                    continue;
				}

                // The application is treated as a single path, so it is replaced as a whole
                // without splitting on spaces; on Linux, backslashes turn into forward slashes
                // only when the replacement actually changed something.
                if (targetScope == RemapScope.OriginalApplication)
                {
                    remappedValue = value.Replace(expandedRemap, expandedRemapNewValue);
                    if (remap.IsPath && remappedValue != value && targetPlatform == Platform.Linux)
                    {
                        remappedValue = remappedValue.Replace('\\', '/');
                    }

                    value = remappedValue;
                    continue;
                }

                // Arguments are split so that slash fixing touches only the arguments that held
                // the match, for example "-i C:\in\a.dat -x" with "C:\in" mapped to "/mnt" gives
                // "-i /mnt/a.dat -x" on Linux.
                if (value.Contains(expandedRemap))
				{
                    value = ReplaceAndFixSlashesInArguments(value, expandedRemap, expandedRemapNewValue, targetPlatform);
				}
			}

			// Every remap result goes through environment variable conversion, so a Windows target
			// throws if any '$' is left in the value.
			return ConvertEnvironmentVariablesToAlternatePlatformFormat(value, targetPlatform);
		}

		/// <summary>
		/// Splits the arguments into separate arguments based on whitespace.
		/// This function makes sure arguments in quotes are kept together as well.
		/// </summary>
		/// <param name="arguments">Arguments to split.</param>
		/// <returns>Split arguments..</returns>
		internal static ReadOnlyCollection<string> SplitArguments(string arguments)
		{
			// Splitting is on single spaces only; tabs stay inside an argument, and two spaces in
			// a row give an empty argument.
			List<string> splitArgs = new List<string>();
			StringBuilder currentArg = new StringBuilder();

			// Keep track of whether or not we are currently within quotes
			int currentSingleQuoteCount = 0, currentDoubleQuoteCount = 0;
			// This holds the quote that is open innermost; '\0' means no quote is open.
			char lastQuoteChar = '\0';

			for (int i = 0; i < arguments.Length; ++i)
			{
				if (arguments[i] == ' ' && currentSingleQuoteCount == 0 && currentDoubleQuoteCount == 0)
				{
					splitArgs.Add(currentArg.ToString());
					currentArg.Clear();
				}
				else
				{
					// Quote marks are kept in the argument text, so joining the pieces again gives
					// back the original quoting.
					currentArg.Append(arguments[i]);

					// Record quotes
					if (arguments[i] == '\"')
					{
						// A quote that differs from the innermost open quote starts a new nesting
						// level; the same quote again closes that level below.
						if (lastQuoteChar != '\"' || lastQuoteChar == '\0')
						{
							lastQuoteChar = '\"';
							++currentDoubleQuoteCount;
							continue;
						}
					}
					if (arguments[i] == '\'')
					{
						if (lastQuoteChar != '\'' || lastQuoteChar == '\0')
						{
							lastQuoteChar = '\'';
							++currentSingleQuoteCount;
							continue;
						}
					}
					if (arguments[i] == '\"' && lastQuoteChar == '\"')
					{
						--currentDoubleQuoteCount;
						// After closing, the innermost quote goes back to the other kind if it is
						// still open, which is enough for nesting two levels deep.
						lastQuoteChar = currentSingleQuoteCount > 0 ? '\'' : '\0';
					}
					else if (arguments[i] == '\'' && lastQuoteChar == '\'')
					{
						--currentSingleQuoteCount;
						lastQuoteChar = currentDoubleQuoteCount > 0 ? '\"' : '\0';
					}
				}
			}
			// The last argument is always added, so an empty string gives one empty argument.
			splitArgs.Add(currentArg.ToString());

			return splitArgs.AsReadOnly();
		}

		/// <summary>
		/// Replaces strings within arguments and makes sure slashes are correct by performing a replacement
		/// of windows paths to linux paths in the arguments that were changed.
		/// </summary>
		/// <param name="arguments">Arguments in which to perform the replacement..</param>
		/// <param name="value">Value to be replaced.</param>
		/// <param name="newValue">Value to replace.</param>
		/// <param name="targetPlatform">Target operation system platform.</param>
		/// <returns>Resulting properly spaced and slashed arguments string.</returns>
		internal static string ReplaceAndFixSlashesInArguments(string arguments, string value, string newValue, Platform targetPlatform)
		{
			ReadOnlyCollection<string> splitArguments = SplitArguments(arguments);

			List<string> outputArgs = new List<string>();
			foreach (string argument in splitArguments)
			{
				string currentArgument = argument;
				if (argument.Contains(value))
				{
					currentArgument = currentArgument.Replace(value, newValue);
				}
				// Slashes are flipped only in arguments that this replacement changed, so other
				// Windows-style arguments are left alone.
				if (currentArgument != argument && targetPlatform == Platform.Linux)
				{
					currentArgument = currentArgument.Replace('\\', '/');
				}
				outputArgs.Add(currentArgument);
			}

			StringBuilder result = new StringBuilder();
			foreach (string arg in outputArgs)
			{
				result.Append(" ");
				result.Append(arg);
			}
			// Arguments are joined again with single spaces; repeated spaces in the input shrink
			// to one, apart from any leading empty arguments, which are removed by the trim.
			return result.ToString().TrimStart();
		}

		/// <summary>
		/// Converts environment variables to a sensible desired format.  It converts Windows format to Linux format
		/// for a Linux target.
		/// </summary>
		/// <param name="value">Value to convert.</param>
		/// <param name="targetPlatform">The target platform.</param>
		/// <returns>Converted value.</returns>
		internal static string ConvertEnvironmentVariablesToAlternatePlatformFormat(string value, Platform targetPlatform)
		{
			switch (targetPlatform)
			{
				case Platform.Linux:
					{
						StringBuilder linuxConversion = new StringBuilder();
						// '%' signs are paired from left to right: the opening one becomes '$' and
						// the closing one is dropped, for example "%HOME%/x" gives "$HOME/x"; a
						// single unpaired '%' just becomes '$'.
						bool foundFirstDecor = false;
						for (int i = 0; i < value.Length; ++i)
						{
							if (!foundFirstDecor && value[i] == '%')
							{
								foundFirstDecor = true;
								linuxConversion.Append('$');
								continue;
							}
							if (foundFirstDecor && value[i] == '%')
							{
								foundFirstDecor = false;
								continue;
							}

							linuxConversion.Append(value[i]);
						}
						return linuxConversion.ToString();
					}

				case Platform.Windows:
				default:
					// Windows and any unknown platform return the value unchanged, but any '$' in
					// it throws.
					if (value.Contains("$"))
					{
						throw new NotImplementedException("Converting from Linux format to Windows format has never been implemented.  Always use the Windows environment variable format instead");
					}
					else
					{
						return value;
					}
			}
		}
	}
}
