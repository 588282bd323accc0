using System.Linq;
using Melviren.SpaceClaim.RemoteItf;



namespace Melmedex.MaterialDesigner.Wrapper
{
    /// <summary>
    /// Helper Callback class passing to add-in functions from SCDM from External
    /// </summary>
    public interface IMDCallbackHelper : ISpaceClaimCallbackHelper
    {
        void BackupFile(string filename);

        void onOutputParameterChanged(string parameterName, double parameterValue);

        void onOutputParameterCreated(string parameterName, double parameterValue);

        /// <summary>
        /// Removal passes only the parameter name, so implementers must identify output parameters
        /// by name alone.
        /// </summary>
        void onOutputParameterRemoved(string parameterName);
    }
}
