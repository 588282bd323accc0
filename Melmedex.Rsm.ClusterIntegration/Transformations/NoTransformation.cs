using System;
using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// This implementation of an IExternalOperationTransformation does basically no transformation.  It only expands the variables in commands.
	/// </summary>
	internal class NoTransformation : IExternalOperationTransformation
	{
		// Methods
		public IExternalOperationData Transform(IExternalOperationData operationData, IExternalOperationTransformationData transformationData,
			IDictionary<string, string> variables)
		{
			if (operationData == null)
			{
				throw new ArgumentNullException("operationData");
			}

			// Only command data is accepted; other operation types throw rather than pass through
			// untouched.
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

			// Expansion uses both the given variables and environment variables before anything
			// else is done.
			string expandedOriginalApplication = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				externalCommandData.Application, variables);
			string expandedOriginalArguments = HpcCommandsUtilities.ExpandVariablesAndEnvironmentVariables(
				externalCommandData.Arguments, variables);

			// Trim all whitespace around the arguments and application
			expandedOriginalApplication = expandedOriginalApplication.TrimStart().TrimEnd();
			// TrimStart followed by TrimEnd strips whitespace from both ends, the same as Trim.
			expandedOriginalArguments = expandedOriginalArguments.TrimStart().TrimEnd();

			// Create new command data using the passed in data with the expanded application and arguments
			ExternalCommandData newCommandData =
				new ExternalCommandData(operationData.DisplayName, expandedOriginalApplication, expandedOriginalArguments,
										ExternalOperationType.Process,
										transformationData.ExpectedOutputVariables, // Add the custom output variables
										operationData.MustRemainLocal, operationData.AlwaysRun, false, operationData.SquelchErrors);

			// The result takes its output variables only from the transformation data, so the
			// operation's own expected output variables are dropped; the flag passed as false is
			// never taken from the input.
			return newCommandData;
		}
	}
}
