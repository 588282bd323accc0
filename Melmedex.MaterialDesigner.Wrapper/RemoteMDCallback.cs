/*
 * Forwards each IMDCallback notification or query from the connector to the IMDCallbackHelper
 * supplied at construction, passing arguments and return values through unchanged. As a
 * MarshalByRefObject it is handed across remoting boundaries by reference, so calls arriving from
 * the remote side run here against the wrapped helper. onFileSave is the only member that swallows
 * an exception thrown by the helper; every other member lets helper exceptions propagate back to
 * the caller.
 */
using System;
using Melmedex.MaterialDesigner.Connector;
using Melviren.SpaceClaim.RemoteItf;


namespace Melmedex.MaterialDesigner.Wrapper
{
    internal class RemoteMDCallback : MarshalByRefObject, IMDCallback
    {
        /// <summary>
        /// Set once in the constructor and never replaced; a null helper is accepted here and only
        /// surfaces as a NullReferenceException when a member is first invoked.
        /// </summary>
        private readonly IMDCallbackHelper callback;

        public RemoteMDCallback(IMDCallbackHelper callback)
        {
            this.callback = callback;
        }

        public void onRaiseProjectWindow()
        {
            callback.onRaiseProjectWindow();
        }

        public void onStateChange(int stateValue)
        {
            callback.onStateChange(stateValue);
        }
        public void onFileSave(string filename)
        {
            // Any exception from the helper's save handler is discarded, so the caller sees a
            // normal return even if the save notification failed.
            try
            {
                callback.onFileSave(filename);
            }
            catch (Exception)
            {
            }
        }

        public void onQueueFileForPostSCStopRemoval(string filePath)
        {
            callback.onQueueFileForPostSCStopRemoval(filePath);
        }

        public void onAllowProcessTermination(bool allowTermination)
        {
            callback.onAllowProcessTermination(allowTermination);
        }

        /// <summary>
        /// The string the helper returns is passed back without inspection.
        /// </summary>
        public string onCloseSC(bool moveFileToBackup)
        {
            return callback.onCloseSC(moveFileToBackup);
        }

        public void onParameterCreated(String parameterName, double parameterValue)
        {
            callback.onParameterCreated(parameterName, parameterValue);
        }

        public void onParameterChanged(String parameterName, double parameterValue)
        {
            callback.onParameterChanged(parameterName, parameterValue);
        }

        public void onParameterRemoved(String parameterName)
        {
            callback.onParameterRemoved(parameterName);
        }

        public void onParameterRenamed(String oldParameterName, String newParameterName)
        {
            callback.onParameterRenamed(oldParameterName, newParameterName);
        }

        /// <summary>
        /// The second variants carry unit type, unit and a read-only flag as plain integers,
        /// forwarded without validation or conversion.
        /// </summary>
        public void onParameterCreated2(String parameterName, double parameterValue, int unitType, int unit, int readOnly)
        {
            callback.onParameterCreated2(parameterName, parameterValue, unitType, unit, readOnly);
        }

        public void onParameterChanged2(String parameterName, double parameterValue, int unitType, int unit, int readOnly)
        {
            callback.onParameterChanged2(parameterName, parameterValue, unitType, unit, readOnly);
        }

        /// <summary>
        /// The integer status comes straight from the helper; no mapping is applied here.
        /// </summary>
        public int onSaveProject()
        {
            return callback.onSaveProject();
        }

        public void registerImportedFile(String filename)
        {
            callback.registerImportedFile(filename);
        }

        public void unregisterImportedFile(String filename)
        {
            callback.unregisterImportedFile(filename);
        }

        /// <summary>
        /// Folder paths from the helper are returned as given, with no existence check or
        /// normalization.
        /// </summary>
        public String getCurrentWorkingDirectory()
        {
            return callback.getCurrentWorkingDirectory();
        }

        public void onBusyStateChange(int isBusy)
        {
            callback.onBusyStateChange(isBusy);
        }

        public String onGetUserFolderPath()
        {
            return callback.onGetUserFolderPath();
        }

        public String onGetPermanentFilesFolderPath()
        {
            return callback.onGetPermanentFilesFolderPath();
        }

        public void onRefreshInput()
        {
            callback.onRefreshInput();
        }

        /// <summary>
        /// Returns the helper's answer directly, so the helper alone decides whether a refresh is
        /// needed.
        /// </summary>
        public bool DoesNeedRefresh()
        {
            return callback.DoesNeedRefresh();
        }

        public void onCleanUpGeometryCell()
        {
            callback.onCleanUpGeometryCell();
        }

        public string GetGeometryCellPreference(String preferenceName)
        {
            return callback.GetGeometryCellPreference(preferenceName);
        }

        /// <summary>
        /// Unit codes are returned as the helper's integers, untranslated.
        /// </summary>
        public int GetProjectLengthUnit()
        {
            return callback.GetProjectLengthUnit();
        }

        public int GetProjectAngleUnit()
        {
            return callback.GetProjectAngleUnit();
        }

        public string GetWB2TemporaryFolder()
        {
            return callback.GetWB2TemporaryFolder();
        }
        public void onSetUnitInAddin(String unitSystemName)
        {
            callback.onSetUnitInAddin(unitSystemName);
        }

        public void onLogSCExit()
        {
            callback.onLogSCExit();
        }

        public void PostSCWarningMessage(String message)
        {
            callback.PostSCWarningMessage(message);
        }

        public void PostSCErrorMessage(String message)
        {
            callback.PostSCErrorMessage(message);
        }

        /// <summary>
        /// BackupFile and the three output-parameter members are declared on IMDCallbackHelper
        /// itself and are forwarded the same way as the rest.
        /// </summary>
        public void BackupFile(string filename)
        {
            callback.BackupFile(filename);
        }

        public void onOutputParameterCreated(string parameterName, double parameterValue)
        {
            callback.onOutputParameterCreated(parameterName, parameterValue);
        }

        public void onOutputParameterChanged(string parameterName, double parameterValue)
        {
            callback.onOutputParameterChanged(parameterName, parameterValue);
        }

        /// <summary>
        /// On removal only the name is passed on; no value accompanies it.
        /// </summary>
        public void onOutputParameterRemoved(string parameterName)
        {
            callback.onOutputParameterRemoved(parameterName);
        }
    }
}
