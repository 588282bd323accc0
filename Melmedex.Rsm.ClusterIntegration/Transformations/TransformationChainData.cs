/*
 * An ordered list of transformation data plus one variable dictionary shared by every step, as
 * built by TransformationUtilities.ToChainData, which merges each step's variables into that
 * single dictionary. Neither argument is copied or null-checked, so the caller's collection and
 * dictionary are held directly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// A collection of transformation chain data.  It also stores the variables for those transformations.
	/// </summary>
	internal class TransformationChainData
	{
		private readonly IDictionary<string, Variables.VariableValue> _variables;
		private readonly ReadOnlyCollection<IExternalOperationTransformationData> _chainData;

		internal TransformationChainData(
			ReadOnlyCollection<IExternalOperationTransformationData> chainData,
			IDictionary<string, Variables.VariableValue> variables)
		{
			_chainData = chainData;
			_variables = variables;
		}

		internal IDictionary<string, Variables.VariableValue> Variables
		{
			get { return _variables; }
		}

		internal ReadOnlyCollection<IExternalOperationTransformationData> ChainData
		{
			get { return _chainData; }
		}
	}
}
