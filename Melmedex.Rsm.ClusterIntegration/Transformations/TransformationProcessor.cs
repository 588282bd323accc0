/*
 * Applies a chain of transformation data to one operation, using a transformation the factory
 * picks from the operation's type. Steps run in chain order, each taking the previous step's
 * output.
 */
using System.Collections.Generic;

using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// Handles the application of transformation for a particular operation.
	/// </summary>
	internal class TransformationProcessor
	{
		private readonly IExternalOperationTransformationFactory _transformationFactory;

		// Methods
		internal TransformationProcessor(IExternalOperationTransformationFactory transformationFactory)
		{
			_transformationFactory = transformationFactory;
		}

		internal IExternalOperationData ProcessTransformation(
			IExternalOperationData operation,
			IEnumerable<IExternalOperationTransformationData> transformationDataChain,
			IDictionary<string, string> variables)
		{
			// The transformation is created once from the original operation's type and reused for
			// every step.
			IExternalOperationTransformation transformation = _transformationFactory.CreateTransformation(operation.ExternalOperationType);

			IExternalOperationData transformedOperation = operation;
			foreach (IExternalOperationTransformationData transformationData in transformationDataChain)
			{
				// MustRemainLocal is read from the original operation; a step is skipped only when
				// that is true and the step's RemainsLocal is false.
				if (!operation.MustRemainLocal || transformationData.RemainsLocal)
				{
					// Do the transformation.
					transformedOperation = transformation.Transform(transformedOperation, transformationData, variables);
				}
			}

			// With an empty chain, or every step skipped, the original operation is returned
			// unchanged.
			return transformedOperation;
		}
	}
}
