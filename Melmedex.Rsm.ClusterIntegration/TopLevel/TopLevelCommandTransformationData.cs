/*
 * Pairs two transformation chains, one for the primary command and one for the pre and post
 * operations. The two may be the same object, as TransformationUtilities does when a single chain
 * serves both scopes.
 */
using System;
using Melmedex.Rsm.ClusterIntegration.Transformations;

namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
	/// <summary>
	/// Describes all of the top level transformation information.
	/// </summary>
	/// <seealso cref="ITopLevelCommandTransformationData" />
	internal class TopLevelCommandTransformationData : ITopLevelCommandTransformationData
	{
		// Fields
		private readonly TransformationChainData m_primaryTransformationChain;
		private readonly TransformationChainData m_preAndPostTransformationChain;

		// Methods
		internal TopLevelCommandTransformationData(TransformationChainData primaryCommandTransformationChain,
			TransformationChainData preAndPostTransformationChain)
		{
			// Both null checks run before any field is set, so a constructed instance always holds
			// both chains.
			if (primaryCommandTransformationChain == null)
			{
				throw new ArgumentNullException("primaryCommandTransformationChain");
			}

			if (preAndPostTransformationChain == null)
			{
				throw new ArgumentNullException("preAndPostTransformationChain");
			}

			m_primaryTransformationChain = primaryCommandTransformationChain;
			m_preAndPostTransformationChain = preAndPostTransformationChain;
		}

		public TransformationChainData PreAndPostTransformationChain
		{
			get { return m_preAndPostTransformationChain; }
		}

		public TransformationChainData PrimaryCommandTransformationChain
		{
			get { return m_primaryTransformationChain; }
		}
	}
}
