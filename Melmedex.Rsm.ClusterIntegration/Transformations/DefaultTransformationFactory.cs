/*
 * Chooses the transformation for an operation type: Process operations get
 * WrapExternalCommandTransformation, Python operations get NoTransformation, and any other type
 * throws NotSupportedException naming the type. DefaultInstance is a shared instance for callers
 * that need no other factory.
 */
using System;
using Melmedex.Rsm.ClusterIntegration.ExternalOperations;

namespace Melmedex.Rsm.ClusterIntegration.Transformations
{
	/// <summary>
	/// Creates transformations for certain environments.
	/// </summary>
	internal class DefaultTransformationFactory : IExternalOperationTransformationFactory
	{
		// Static Fields
		internal static readonly IExternalOperationTransformationFactory DefaultInstance = new DefaultTransformationFactory();

		// Methods
		public IExternalOperationTransformation CreateTransformation(
			ExternalOperationType operationType)
		{
			switch (operationType)
			{
				case ExternalOperationType.Process:
					return new WrapExternalCommandTransformation();

				case ExternalOperationType.Python:
					return new NoTransformation();

				default:
					throw new NotSupportedException(operationType.ToString());
			}
		}
	}
}
