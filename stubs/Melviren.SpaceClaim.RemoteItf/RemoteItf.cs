// Plain stand-in for the CAD host's Melviren.SpaceClaim.RemoteItf assembly (remoting interfaces
// between the framework and the CAD host, which is not rebuilt): only the members that
// Melmedex.MaterialDesigner.Wrapper uses, plus a working lifetime sponsor for remote objects.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace Melviren.SpaceClaim.RemoteItf
{
    [Serializable]
    public class GlobalPreferencesUpdateEventArgs : EventArgs
    {
    }

    /// <summary>Commands the framework sends to the CAD host.</summary>
    public interface ISpaceClaimHelper
    {
        void ActivateSpaceClaim();
        void AllowCallBacks(bool allow);
        void SetGeometryCellUpdating(bool isGeomCellUpdating);
        void SetProjectName(string projName);
        void SetUniqueSystemName(string sysName);
        void SetFrameworkPID(int fwPID);
        void SetProjectSavedStatus(int savedStatus);
        void SetGeometryCellRefreshing(bool isGeomCellRefreshing);
        void PublishParameters();
        int AttachToGeometry(string strFileName, string plugInName, int importAttachOption);
        int OpenSCDOC(string strSCDOCFile);
        int DoSave(string strSCDOCFile);
        void SetUnit(int lengthUnit, int angleUnit);
        void UpdateImportPreferences(GlobalPreferencesUpdateEventArgs globalUpdateEventArgs);
    }

    /// <summary>Calls from the CAD host back to the framework.</summary>
    public interface ISpaceClaimCallbackHelper
    {
        void onRaiseProjectWindow();
        void onStateChange(int stateValue);
        void onFileSave(string filename);
        void onQueueFileForPostSCStopRemoval(string filePath);
        void onAllowProcessTermination(bool allowTermination);
        string onCloseSC(bool moveFileToBackup);
        void onParameterCreated(string parameterName, double parameterValue);
        void onParameterChanged(string parameterName, double parameterValue);
        void onParameterRemoved(string parameterName);
        void onParameterRenamed(string oldParameterName, string newParameterName);
        void onParameterCreated2(string parameterName, double parameterValue, int unitType, int unit, int readOnly);
        void onParameterChanged2(string parameterName, double parameterValue, int unitType, int unit, int readOnly);
        int onSaveProject();
        void registerImportedFile(string filename);
        void unregisterImportedFile(string filename);
        string getCurrentWorkingDirectory();
        void onBusyStateChange(int isBusy);
        string onGetUserFolderPath();
        string onGetPermanentFilesFolderPath();
        void onRefreshInput();
        bool DoesNeedRefresh();
        void onCleanUpGeometryCell();
        string GetGeometryCellPreference(string preferenceName);
        int GetProjectLengthUnit();
        int GetProjectAngleUnit();
        string GetWB2TemporaryFolder();
        void onSetUnitInAddin(string unitSystemName);
        void onLogSCExit();
        void PostSCWarningMessage(string message);
        void PostSCErrorMessage(string message);
    }

    /// <summary>Keeps the leases of registered remote objects renewed until they are unregistered.</summary>
    public class Sponsor : MarshalByRefObject, ISponsor
    {
        public static readonly Sponsor Instance = new Sponsor();

        private static readonly TimeSpan renewal = TimeSpan.FromMinutes(2);

        public void Register(MarshalByRefObject remote)
        {
            (RemotingServices.GetLifetimeService(remote) as ILease)?.Register(this);
        }

        public void Unregister(MarshalByRefObject remote)
        {
            (RemotingServices.GetLifetimeService(remote) as ILease)?.Unregister(this);
        }

        public TimeSpan Renewal(ILease lease)
        {
            return renewal;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
