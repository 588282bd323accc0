/*
 * Pairs one transformation's data with the variables read alongside it, as returned by a
 * transformation reader's LoadTransformation. TransformationUtilities turns one or more of these
 * into a TransformationChainData. Both references are stored as given, without copying or null
 * checks.
 */
using System.Collections.Generic;
using Melmedex.Rsm.ClusterIntegration.Variables;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// A class to hold transformation data.  This achieves encapsulation for the transformation data.
	/// </summary>
	internal class TransformationIntermediateData
	{
		private readonly IExternalOperationTransformationData _transformationData;
		private readonly IDictionary<string, VariableValue> _variables;

		internal TransformationIntermediateData(
			IExternalOperationTransformationData transformationData,
			IDictionary<string, VariableValue> variables)
		{
			_transformationData = transformationData;
			_variables = variables;
		}

		internal IDictionary<string, VariableValue> Variables
		{
			get { return _variables; }
		}

		internal IExternalOperationTransformationData TransformationData
		{
			get { return _transformationData; }
		}
	}
}
