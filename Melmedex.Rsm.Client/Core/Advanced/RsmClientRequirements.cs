using Melmedex.Rsm.Client.Core.Advanced;

namespace Melmedex.Rsm.Client.Core.Advanced
{
    /// <summary>Client for connecting to the MELMEDEX RSM Service without service configuration settings.</summary>
    public class RsmClientRequirements : IClientRequirements
    {
        /// <summary>Client for connecting to the MELMEDEX RSM Service without service configuration settings.</summary>
        public RsmClientRequirements() : base()
        {
        }
    }
}
