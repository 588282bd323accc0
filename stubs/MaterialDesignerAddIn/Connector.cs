// Plain stand-in for the CAD host's material designer add-in (MaterialDesignerAddIn.dll, namespace
// Melmedex.MaterialDesigner.Connector), which runs inside the host and is not rebuilt: only the
// members Melmedex.MaterialDesigner.Wrapper calls. There is no CAD document: the helper keeps the
// values it is given, reports saves and parameter changes back through the callback, and answers
// the rest with success (0).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Melviren.SpaceClaim.RemoteItf;
using SpaceClaim.Api.V17.Extensibility;

namespace Melmedex.MaterialDesigner.Connector
{
    /// <summary>Calls from the add-in back to the framework.</summary>
    public interface IMDCallback
    {
        void onFileSave(string filename);
        void onParameterChanged(string parameterName, double parameterValue);
    }

    /// <summary>Commands the framework sends to the material designer add-in.</summary>
    public interface IMDHelper : ISpaceClaimHelper
    {
        void UpdateAllWB2ToSCPreferences(Dictionary<string, object> SCPrefs);
        int RunScript(string strFileName, bool useAsMacro);
        int Generate();
        int Export(string strFileName);
        int SetSystemId(string strSystemId);
        int SetSystemName(string strSystemName);
        int UpdateParameters(Dictionary<string, double> parametersInWB2, out bool assignmentStatus);
        int UpdateParameters2(Dictionary<string, double> parametersInWB2, int[] unitArray, out bool isParamAssignmentSucceeded, out bool isParameterValuesChanged);
        int UpdateCADParameters();
        List<Dictionary<string, string>> GetTransferDataFeatures();
        string GetPlugInInstance();
        int GetModelerState();
        int FileNew();
        int SetNeedSaving(int flag);
        int GetNeedSaving();
        int GetProcessId();
        void RefreshImportFeature(string filePath, string projectFolder);
        void ReplaceImportFeatureSource(string originalSource, string newSource, string projectFolder);
        void RepairImportAttachFeatureFileSource(string originalSource, string newSource, bool fileRepaired);
        void UnregisterImportedFiles();
        string GetModelFile();
        bool SetModelPathAndFile(string path, string fileName);
        void ExitSpaceClaim();
        void RefreshMaterials();
    }

    /// <summary>The add-in's entry point, got from the session by AddIn.GetInstance.</summary>
    [Serializable]
    public class MaterialDesignerConnector : AddIn
    {
        public uint PlugInId { get { return Session.Id; } }

        public IMDHelper CreateMaterialDesingerHelper(IMDCallback callback)
        {
            return new MDHelper(PlugInId, callback);
        }
    }

    internal class MDHelper : MarshalByRefObject, IMDHelper
    {
        private readonly uint plugInId;
        private readonly IMDCallback callback;
        private readonly Dictionary<string, double> parameters = new Dictionary<string, double>();
        private string modelPath = string.Empty, modelFile = string.Empty;
        private int needSaving;

        public MDHelper(uint plugInId, IMDCallback callback)
        {
            this.plugInId = plugInId;
            this.callback = callback;
        }

        public void ActivateSpaceClaim() { }
        public void AllowCallBacks(bool allow) { }
        public void SetGeometryCellUpdating(bool isGeomCellUpdating) { }
        public void SetProjectName(string projName) { }
        public void SetUniqueSystemName(string sysName) { }
        public void SetFrameworkPID(int fwPID) { }
        public void SetProjectSavedStatus(int savedStatus) { }
        public void SetGeometryCellRefreshing(bool isGeomCellRefreshing) { }
        public void PublishParameters() { }
        public int AttachToGeometry(string strFileName, string plugInName, int importAttachOption) { return OpenSCDOC(strFileName); }
        public void SetUnit(int lengthUnit, int angleUnit) { }
        public void UpdateImportPreferences(GlobalPreferencesUpdateEventArgs globalUpdateEventArgs) { }
        public void UpdateAllWB2ToSCPreferences(Dictionary<string, object> SCPrefs) { }
        public int RunScript(string strFileName, bool useAsMacro) { return 0; }
        public int Generate() { return 0; }
        public int Export(string strFileName) { return 0; }
        public int SetSystemId(string strSystemId) { return 0; }
        public int SetSystemName(string strSystemName) { return 0; }
        public int UpdateCADParameters() { return 0; }
        public List<Dictionary<string, string>> GetTransferDataFeatures() { return new List<Dictionary<string, string>>(); }
        public string GetPlugInInstance() { return "SpaceClaim[" + plugInId + "]"; }
        public int GetModelerState() { return 0; }
        public int FileNew() { modelPath = modelFile = string.Empty; return 0; }
        public int SetNeedSaving(int flag) { needSaving = flag; return 0; }
        public int GetNeedSaving() { return needSaving; }
        public int GetProcessId() { return Process.GetCurrentProcess().Id; }
        public void RefreshImportFeature(string filePath, string projectFolder) { }
        public void ReplaceImportFeatureSource(string originalSource, string newSource, string projectFolder) { }
        public void RepairImportAttachFeatureFileSource(string originalSource, string newSource, bool fileRepaired) { }
        public void UnregisterImportedFiles() { }
        public string GetModelFile() { return modelFile; }
        public void ExitSpaceClaim() { }
        public void RefreshMaterials() { }

        public int OpenSCDOC(string strSCDOCFile)
        {
            return SetModelPathAndFile(System.IO.Path.GetDirectoryName(strSCDOCFile), System.IO.Path.GetFileName(strSCDOCFile)) ? 0 : 1;
        }

        public bool SetModelPathAndFile(string path, string fileName)
        {
            modelPath = path;
            modelFile = fileName;
            return true;
        }

        public int DoSave(string strSCDOCFile)
        {
            needSaving = 0;
            callback.onFileSave(strSCDOCFile);
            return 0;
        }

        public int UpdateParameters(Dictionary<string, double> parametersInWB2, out bool assignmentStatus)
        {
            bool changed;
            return UpdateParameters2(parametersInWB2, null, out assignmentStatus, out changed);
        }

        public int UpdateParameters2(Dictionary<string, double> parametersInWB2, int[] unitArray, out bool isParamAssignmentSucceeded, out bool isParameterValuesChanged)
        {
            isParameterValuesChanged = false;
            foreach (var parameter in parametersInWB2)
            {
                double old;
                if (parameters.TryGetValue(parameter.Key, out old) && old == parameter.Value)
                    continue;
                parameters[parameter.Key] = parameter.Value;
                isParameterValuesChanged = true;
                callback.onParameterChanged(parameter.Key, parameter.Value);
            }
            isParamAssignmentSucceeded = true;
            return 0;
        }
    }
}
