using System.Runtime.Remoting.Lifetime;
using Melviren.SpaceClaim.RemoteItf;
using SpaceClaim.Api.V17;

namespace Melmedex.MaterialDesigner.Wrapper
{
    /// <summary>
    /// material designer remote inreface
    /// </summary>
    public interface IMaterialDesignerHelper : ISpaceClaimHelper
    {
        /// <summary>
        /// Refreshes the materials.
        /// </summary>
        void RefreshMaterials();
    }
}
