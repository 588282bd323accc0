namespace Melmedex.Rsm.ClusterIntegration.TopLevel
{
    using System.Collections.Generic;

    using Melmedex.Rsm.ClusterIntegration.Transformations;
    using Melmedex.Rsm.ClusterIntegration.Variables;

    /// <summary>
    /// Implementation of <see cref="ITopLevelCommandTransformationData"/> that doesn't
    /// contain any transformations.
    /// </summary>
    internal class NoTransformationsTopLevelCommandTransformationData : ITopLevelCommandTransformationData
    {
        /// <summary>
        /// Gets the list of transformations that precede the <see cref="ITopLevelCommand.PrimaryCommand"/>
        /// and follow the <see cref="ITopLevelCommand.PrimaryCommand"/>.
        /// </summary>
        /// <returns>
        /// Enumerable list of transformations that precede the <see cref="ITopLevelCommand.PrimaryCommand"/>
        /// and follow the <see cref="ITopLevelCommand.PrimaryCommand"/>.
        /// </returns>
        /// <remarks>
        /// Since the <see cref="ITopLevelCommand.PreCommands"/> and <see cref="ITopLevelCommand.PostCommands"/>
        /// are included in the returned list of transformations, there should in general only be one transformation
        /// chain that needs to move commands.
        /// </remarks>
        public TransformationChainData PreAndPostTransformationChain
        {
            // Both chains return the same shared empty instance, so a caller must not modify its
            // collections.
            get
            {
                return _empty;
            }
        }

        /// <summary>
        /// Gets the list of transformations that can modify the command to execute <see cref="ITopLevelCommand.PrimaryCommand"/>.
        /// </summary>
        /// <returns>Enumerable list of transformations that can modify the command.</returns>
        /// <remarks>
        /// Since individual 3rd parties will be creating their own transformations, there will likely be a specific
        /// transformation for each.  The transformations returned in the <see cref="PrimaryCommandTransformationChain"/> may
        /// contain <see cref="ITopLevelCommand.PreCommands"/> or <see cref="ITopLevelCommand.PostCommands"/> which shouldn't
        /// be executed this time, but will be in a different transformation.
        /// </remarks>
        public TransformationChainData PrimaryCommandTransformationChain
        {
            get
            {
                return _empty;
            }
        }

        /// <summary>
        /// The transformation chain data that contains no transformations.
        /// </summary>
        private readonly TransformationChainData _empty = new TransformationChainData(
            new List<IExternalOperationTransformationData>().AsReadOnly(),
            new VariableDictionary());
    }
}
