using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Melmedex.Rsm.ClusterIntegration.TopLevel;
using Melmedex.Rsm.ClusterIntegration.Readers;
using Melmedex.Rsm.ClusterIntegration.Variables;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// Provides simple utility functions for converting between transformation data types.
	/// </summary>
	internal static class TransformationUtilities
	{
		/// <summary>
		/// Converts an IExternalOperationTransformationData to a TransformationIntermediateData.
		/// </summary>
		/// <param name="transformationData">Transformation data.</param>
		/// <param name="variables">Variables used in the transformation.</param>
		/// <returns>Intermediate transformation data.</returns>
		internal static TransformationIntermediateData ToIntemediateData(this IExternalOperationTransformationData transformationData, IDictionary<string, VariableValue> variables)
		{
			return new TransformationIntermediateData(transformationData, variables);
		}

		/// <summary>
		/// Converts an single IExternalOperationTransformationData to a TransformationChainData.
		/// </summary>
		/// <param name="transformationData">Transformation data.</param>
		/// <param name="variables">Variables used in the transformation.</param>
		/// <returns>TransformationChainData with this single piece of transformation and its variables.</returns>
		internal static TransformationChainData ToChainData(this IExternalOperationTransformationData transformationData, IDictionary<string, VariableValue> variables)
		{
			return ToChainData(ToIntemediateData(transformationData, variables));
		}

		/// <summary>
		/// Converts an single IExternalOperationTransformationData to an ITopLevelCommandTransformationData.  The same transformation is used for both
		/// the pre and primary transformation chains.
		/// </summary>
		/// <param name="transformationData">Transformation data.</param>
		/// <param name="variables">Variables used in the transformation.</param>
		/// <returns>ITopLevelTransformationData with this single piece of transformation and its variables.</returns>
		internal static ITopLevelCommandTransformationData ToTopLevel(this IExternalOperationTransformationData transformationData, IDictionary<string, VariableValue> variables)
		{
			return ToTopLevel(ToChainData(ToIntemediateData(transformationData, variables)));
		}

		/// <summary>
		/// Converts a single TransformationIntermediateData into a TransformationChainData.
		/// </summary>
		/// <param name="intermediateData">Transformation data.</param>
		/// <returns>Chain of transformation data consisting of only a single element.</returns>
		internal static TransformationChainData ToChainData(this TransformationIntermediateData intermediateData)
		{
			// This gives the same result as IntermediateDataToChainData: one entry, with the
			// variables dictionary shared rather than copied.
			return new TransformationChainData((new TransformationIntermediateData[] { intermediateData }.Select(item => item.TransformationData).ToList()).AsReadOnly(), intermediateData.Variables);
		}

		/// <summary>
		/// Converts a chain of TransformationIntermediateData into a single TransformationChainData.  This merges variables into a single dictionary.
		/// </summary>
		/// <param name="intermediateDataChain">Chain data to convert.</param>
		/// <returns>Single TransformationChainData.</returns>
		internal static TransformationChainData ToChainData(this IEnumerable<TransformationIntermediateData> intermediateDataChain)
		{
			// Variables from every entry are merged into one dictionary in chain order; how
			// clashing names are settled is decided by AddDictionaryToDictionary.
			VariableDictionary combinedVariables = new VariableDictionary();
			var transformationDataList = new List<IExternalOperationTransformationData>();

			foreach (TransformationIntermediateData intermediateData in intermediateDataChain)
			{
				transformationDataList.Add(intermediateData.TransformationData);
				VariableUtilities.AddDictionaryToDictionary(combinedVariables, intermediateData.Variables);
			}

			return new TransformationChainData(transformationDataList.AsReadOnly(), combinedVariables);
		}

		/// <summary>
		/// Converts a TransformationIntermediateData to a TopLevelCommandTransformationData.  It uses the same processor for both scopes.
		/// </summary>
		/// <param name="intermediateData">Chain data to convert.</param>
		/// <returns>Top level transformation data.</returns>
		internal static ITopLevelCommandTransformationData ToTopLevel(this TransformationIntermediateData intermediateData)
		{
			return ToTopLevel(ToChainData(intermediateData));
		}

		/// <summary>
		/// Converts a TransformationChainData to a TopLevelCommandTransformationData.  It uses the same processor for both scopes.
		/// </summary>
		/// <param name="chainData">Chain data to convert.</param>
		/// <returns>Top level transformation data.</returns>
		internal static ITopLevelCommandTransformationData ToTopLevel(this TransformationChainData chainData)
		{
			// The same chain object serves both the pre and post scope and the primary scope.
			return new TopLevelCommandTransformationData(chainData, chainData);
		}

		/// <summary>
		/// Converts a tuple of TransformationChainData to a TopLevelCommandTransformationData.
		/// </summary>
		/// <param name="prePostAndPrimaryChainData">Chain data to convert.  The item1 is the processor for pre and post and item2 is the processor for primary.</param>
		/// <returns>Top level transformation data.</returns>
		internal static ITopLevelCommandTransformationData ToTopLevel(this Tuple<TransformationChainData, TransformationChainData> prePostAndPrimaryChainData)
		{
			// Item1 is the pre and post chain and Item2 is the primary chain; this is the reverse
			// of the constructor's parameter order, so the constructor is called with them swapped
			// to match.
			return new TopLevelCommandTransformationData(prePostAndPrimaryChainData.Item2, prePostAndPrimaryChainData.Item1);
		}

		/// <summary>
		/// Converts a TransformationIntermediateData into a TransformationReader chain.  This operation is used by the TransformationReader when the
		/// requested transformation does not depend on another.
		/// </summary>
		/// <param name="intermediateData">Transformation data.</param>
		/// <returns>TransformationChainData for one transformation and its variables.</returns>
		internal static TransformationChainData IntermediateDataToChainData(TransformationIntermediateData intermediateData)
		{
			return new TransformationChainData((new TransformationIntermediateData[] { intermediateData }.Select(item => item.TransformationData).ToList()).AsReadOnly(), intermediateData.Variables);
		}

		/// <summary>
		/// Create top level command transformation data from the transformation files and variables.
		/// </summary>
		/// <param name="variables">Variables used in transformation.</param>
		/// <param name="transformationFilePaths">Paths to the transformation files.</param>
		/// <returns>Created top level command transformation data.</returns>
		internal static ITopLevelCommandTransformationData CreateTopLevelCommandTransformationData(
			IDictionary<string, VariableValue> variables, params string[] transformationFilePaths)
		{
			var readers = new List<ITransformationReader>();
			// Readers are built in the order the paths are given, and that order becomes the chain
			// order.
			foreach (string transformationPath in transformationFilePaths)
			{
				readers.Add(new TransformationReader(transformationPath, variables));
			}

			return CreateTopLevelCommandTransformationDataFromChain(readers.AsReadOnly());
		}

		/// <summary>
		/// Create top level command transformation data from the transformation file and variables.
		/// </summary>
		/// <param name="transformationFilePath">Path to the transformation file.</param>
		/// <param name="variables">Variables used in transformation.</param>
		/// <returns>Created top level command transformation data.</returns>
		internal static ITopLevelCommandTransformationData CreateTopLevelCommandTransformationData(string transformationFilePath, IDictionary<string, VariableValue> variables)
		{
			var reader = new TransformationReader(transformationFilePath, variables);
			// Loading is done by the reader overload; the variables passed on are not used there
			// after the null check.
			return CreateTopLevelCommandTransformationData(reader, variables);
		}

		/// <summary>
		/// Create top level command transformation data from the transformation reader.
		/// </summary>
		/// <param name="reader">Transformation reader used to load the transformation.</param>
		/// <param name="variables">Variables used in transformation.</param>
		/// <returns>Created top level command transformation data.</returns>
		internal static ITopLevelCommandTransformationData CreateTopLevelCommandTransformationData(
			ITransformationReader reader, IDictionary<string, VariableValue> variables)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			var transformation = reader.LoadTransformation();
			var chainData = IntermediateDataToChainData(transformation);

			return new TopLevelCommandTransformationData(chainData, chainData);
		}

		/// <summary>
		/// Create top level command transformation data from a chain of transformation readers.
		/// </summary>
		/// <param name="readerChain">Chain of transformation readers that should be applied.</param>
		/// <returns>Created top level command transformation data.</returns>
		internal static ITopLevelCommandTransformationData CreateTopLevelCommandTransformationDataFromChain(ReadOnlyCollection<ITransformationReader> readerChain)
		{
			var intermediateData = new List<TransformationIntermediateData>();
			foreach (ITransformationReader reader in readerChain)
			{
				// Every transformation is loaded before any chain is built, so an error in any
				// file stops the whole call.
				intermediateData.Add(reader.LoadTransformation());
			}

			return intermediateData.ToChainData().ToTopLevel();
		}
	}
}
