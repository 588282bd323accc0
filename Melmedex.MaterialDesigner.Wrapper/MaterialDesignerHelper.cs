using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using Melviren.SpaceClaim.RemoteItf;
using SCIPC = System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;
using System.Collections.Specialized;
using Melmedex.MaterialDesigner.Connector;
using System.IO;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;

namespace Melmedex.MaterialDesigner.Wrapper
{
    /// <summary>
    /// Material Designer Launcher Helper class.
    /// </summary>
    public class MaterialDesignerHelper : IMaterialDesignerHelper
    {
        private IMDHelper helper;

        static MaterialDesignerHelper()
        {
            CreateClientChannel();
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Trace.WriteLine("Assembly resolve (Helper, AppDomain=" + AppDomain.CurrentDomain.FriendlyName + "): " + args.Name);

            var name = new AssemblyName(args.Name);

            if (name.Name == "SpaceClaim.Foundation")
            {
                var awpRoot = Environment.GetEnvironmentVariable("AWP_ROOT182");
                if (awpRoot != null)
                {
                    var scFoundationPath = Path.Combine(awpRoot, "scdm", name.Name) + ".dll";
                    if (File.Exists(scFoundationPath))
                    {
                        Trace.WriteLine("Loading from " + scFoundationPath);
                        return Assembly.LoadFrom(scFoundationPath);
                    }
                }
            }
            if (name.Name == "MaterialDesignerAddIn")
            {
                var awpRoot = Environment.GetEnvironmentVariable("AWP_ROOT182");
                if (awpRoot != null)
                {
                    var addInPath = Path.Combine(Path.Combine(awpRoot, @"scdm\Addins\MaterialDesigner", name.Name)) + ".dll";
                    if (File.Exists(addInPath))
                    {
                        Trace.WriteLine("Loading from " + addInPath);
                        return Assembly.LoadFrom(addInPath);
                    }
                }
            }

            return null;
        }

        private static void CreateClientChannel()
        {
            var clientProvider = new BinaryClientFormatterSinkProvider();
            var serverProvider = new BinaryServerFormatterSinkProvider()
            {
                TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full
            };

            ListDictionary properties = new ListDictionary();
            properties["name"] = "Workbench add-in (MD)";
            properties["portName"] = Guid.NewGuid().ToString();
            properties["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;

            IChannel channel = new SCIPC.IpcChannel(properties, clientProvider, serverProvider);
            ChannelServices.RegisterChannel(channel, false);
        }

        public static MaterialDesignerHelper CreateMaterialDesignerHelper(IMDCallbackHelper callback,
            string filePath,
            string plugInName, bool batchMode, string spaceClaimLocation, bool useWBLanguage, string additionalArguments)
        {
            MaterialDesignerHelper helper = new MaterialDesignerHelper();
            bool success = helper.MaterialDesignerHelperInitialize
                (callback, filePath, plugInName, batchMode, spaceClaimLocation, useWBLanguage, additionalArguments);
            if (success)
                return helper;
            return null;
        }

        private bool MaterialDesignerHelperInitialize(IMDCallbackHelper callback,
            string filePath, string plugInName, bool batchMode, string spaceClaimLocation, bool useWBLanguage, string additionalArguments)
        {
            MaterialDesignerConnector connector = ConnectorBridge.ConnectToExistingSession(plugInName) ??
                                  ConnectorBridge.ConnectToNewSession(batchMode, spaceClaimLocation, useWBLanguage, additionalArguments);

            if (connector != null)
            {
                SetHelper(connector.CreateMaterialDesingerHelper(new RemoteMDCallback(callback)));
                return true;
            }

            return false;
        }

        private void SetHelper(IMDHelper helper)
        {
            if (this.helper == helper)
                return;

            MarshalByRefObject remoteHelper = this.helper as MarshalByRefObject;
            if (remoteHelper != null)
                Sponsor.Instance.Unregister(remoteHelper);

            remoteHelper = helper as MarshalByRefObject;
            if (remoteHelper != null)
                Sponsor.Instance.Register(remoteHelper);

            this.helper = helper;
        }

        #region ISpaceClaimHelper MixIn

        /// <summary>
        /// Activate Space Claim. This permits to update Space Claim application view and activates winddows events. (This call need to be used when user typed some commands in the melmedex software synchornizig the UI of SpaceClaim
        /// </summary>
        public void ActivateSpaceClaim()
        {
            helper.ActivateSpaceClaim();
        }

        /// <summary>
        /// Allows remoting calls from host to be dispatched by the remote worker. Default is true.
        /// </summary>
        /// <param name="allow">If set to false, no remoting call from host will be dispatched in remote process and will remain queued. You need to reactivate them later to complete operation correctly.</param>
        public void AllowCallBacks(bool allow)
        {
            helper.AllowCallBacks(allow);
        }

        /// <summary>
        /// Informs the geometry cell updating state. If true no events are sent to WB2. When a series of operation is updating the geometry in Space Claim, it is important to set this flag to prevent unwanted loops of update of the geometry in Space Claim. The flag should be reset when geometry updating process is completed.
        /// </summary>
        /// <param name="isGeomCellUpdating">If set to false Space Claim will inform its framework that geometry updating process is finised (will send events to WB2)</param>
        public void SetGeometryCellUpdating(bool isGeomCellUpdating)
        {
            helper.SetGeometryCellUpdating(isGeomCellUpdating);
        }

        /// <summary>
        /// Sets current project file name in Space Claim. This allows Space Claim to activate or not action permitted or not (like save the geometry, export zcaci job id...)
        /// </summary>
        /// <param name="projName">Project name.</param>
        public void SetProjectName(string projName)
        {
            helper.SetProjectName(projName);
        }

        /// <summary>
        /// Sets the uniquie system name. This is the name of Simulation if linked to a simulation (could be different of the main project name)
        /// </summary>
        /// <param name="sysName">System identifier.</param>
        public void SetUniqueSystemName(string sysName)
        {
            helper.SetUniqueSystemName(sysName);
        }

        /// <summary>
        /// Sets Framework PI. The process pID of the workbench framework where the wrapper is run.
        /// </summary>
        /// <param name="fwPID">Framework pi.</param>
        public void SetFrameworkPID(int fwPID)
        {
            helper.SetFrameworkPID(fwPID);
        }

        /// <summary>
        /// Sets Project Save status (do not use).
        /// </summary>
        /// <param name="savedStatus">Saved status.</param>
        public void SetProjectSavedStatus(int savedStatus)
        {
            helper.SetProjectSavedStatus(savedStatus);
        }

        /// <summary>
        /// Informs the geometry cell refreshing state. If true no events are sent to WB2. When a series of operation is updating the geometry in Space Claim, it is important to set this flag to prevent unwanted loops of refreshing of the geometry in Space Claim. The flag should be reset when geometry updating process is completed.
        /// </summary>
        /// <param name="isGeomCellRefreshing">If set to false Space Claim will inform its framework that geometry updating process is finised (will send events to WB2)</param>
        public void SetGeometryCellRefreshing(bool isGeomCellRefreshing)
        {
            helper.SetGeometryCellRefreshing(isGeomCellRefreshing);
        }

        /// <summary>
        /// Gets the parameters defined in Space Claim and Publishes them to the framework.
        /// </summary>
        public void PublishParameters()
        {
            helper.PublishParameters();
        }

        /// <summary>
        /// Attaches the design model to geometry cell file. Called for the initialization of the wrapper and not expected to change of resource after.
        /// </summary>
        /// <returns>The to geometry.</returns>
        /// <param name="strFileName">File name.</param>
        /// <param name="plugInName">The specific plug in.</param>
        /// <param name="importAttachOption">Import attach option.</param>
        public int AttachToGeometry(string strFileName, string plugInName, int importAttachOption)
        {
            return helper.AttachToGeometry(strFileName, plugInName, importAttachOption);
        }

        /// <summary>
        /// Opens the SCDOC file. Only used for initialization.
        /// </summary>
        /// <returns>The SCD oc.</returns>
        /// <param name="strSCDOCFile">File name.</param>
        public int OpenSCDOC(string strSCDOCFile)
        {
            return helper.OpenSCDOC(strSCDOCFile);
        }

        /// <summary>
        /// Forced a save of the scdoc file. Called by framework when the model changes.
        /// </summary>
        /// <returns>The save.</returns>
        /// <param name="strSCDOCFile">File name.</param>
        public int DoSave(string strSCDOCFile)
        {
            return helper.DoSave(strSCDOCFile);
        }

        /// <summary>
        /// Sets the unit.
        /// </summary>
        /// <param name="lengthUnit">Length unit.</param>
        /// <param name="angleUnit">Angle unit.</param>
        public void SetUnit(int lengthUnit, int angleUnit)
        {
            helper.SetUnit(lengthUnit, angleUnit);
        }
        public void UpdateImportPreferences(GlobalPreferencesUpdateEventArgs globalUpdateEventArgs)
        {
            // not implemented
        }
        #endregion

        #region IMDHelper MixIn


        public void UpdateAllWB2ToSCPreferences(Dictionary<string, object> SCPrefs)
        {
            helper.UpdateAllWB2ToSCPreferences(SCPrefs);
        }

        /// <summary>
        /// Runs the script defined in strFileName. The script can be a macro file ... or a macrozip.
        /// </summary>
        /// <returns>The script.</returns>
        /// <param name="strFileName">File name.</param>
        public int RunScript(string strFileName, bool useAsMacro)
        {
            return helper.RunScript(strFileName, useAsMacro);
        }

        /// <summary>
        /// Generate or Update a geometry and publish it to the framework. Should be called each time the geom cell is Update or generated.
        /// </summary>
        /// <returns>The generate.</returns>
        public int Generate()
        {
            return helper.Generate();
        }

        /// <summary>
        /// Exports the geometry to a file (for external usage).
        /// </summary>
        /// <returns>The export.</returns>
        /// <param name="strFileName">File name.</param>
        public int Export(string strFileName)
        {
            return helper.Export(strFileName);
        }

        /// <summary>
        /// In an environment where project was shared internally between many system, set the system ID parameters define in Space Claim.
        /// </summary>
        /// <returns>The system identifier.</returns>
        /// <param name="strSystemId">String system identifier.</param>
        public int SetSystemId(string strSystemId)
        {
            return helper.SetSystemId(strSystemId);
        }

        /// <summary>
        /// Sets the name of the system.
        /// </summary>
        /// <returns>The system name.</returns>
        /// <param name="strSystemName">System name.</param>
        public int SetSystemName(string strSystemName)
        {
            return helper.SetSystemName(strSystemName);
        }


        /// <summary>
        /// Updates the parameters received from Workbench 2.0. This check if some parameters are shared with framework and updates the geometry. Typically called when a parameter changed in the Property Sheet in Workbench.
        /// </summary>
        public int UpdateParameters(Dictionary<string, double> parametersInWB2, out bool assignmentStatus)
        {
            return helper.UpdateParameters(parametersInWB2, out assignmentStatus);
        }
        /// <summary>
        /// Updates the parameters received from Workbench 2.0. This check if some parameters are shared with framework and updates the geometry. Typically called when a parameter changed in the Property Sheet in Workbench.
        /// </summary>
        public int UpdateParameters2(Dictionary<string, double> parametersInWB2, int[] unitArray, out bool isParamAssignmentSucceeded, out bool isParameterValuesChanged)
        {
            return helper.UpdateParameters2(parametersInWB2, unitArray, out isParamAssignmentSucceeded, out isParameterValuesChanged);
        }
        /// <summary>
        /// Updates the parameters review in WB2 after a change in SC
        /// </summary>
        /// <returns>The CAD parameters</returns>
        public int UpdateCADParameters()
        {
            return helper.UpdateCADParameters();
        }

        /// <summary>
        /// Gets the transfer data features containing input parameter and output parameter information
        /// </summary>
        /// <returns>The transfer data features</returns>
        public List<Dictionary<string, string>> GetTransferDataFeatures()
        {
            return helper.GetTransferDataFeatures();
        }

        /// <summary>
        /// Gets the process instance of SC application that wrapper is representing in this Desktop.
        /// </summary>
        /// <returns><c>The plugIn instance signature.</c></returns>
        public string GetPlugInInstance()
        {
            return helper.GetPlugInInstance();
        }

        /// <summary>
        /// Gets a state of the SC to know if it is available to receive commands.
        /// </summary>
        /// <returns><c>The modeler state.</c></returns>
        public int GetModelerState()
        {
            return helper.GetModelerState();
        }

        /// <summary>
        /// Sends command to Space Claim to computely purge the current document and set it as a unnamed document.
        /// </summary>
        /// <returns></returns>
        public int FileNew()
        {
            return helper.FileNew();
        }

        /// <summary>
        /// Sets the flag NEED_SAVING. The flag is set in Space Claim but is managed by externa, taking into account different criteria. In particular after a save operation, if Space Claim has been modified since that save it will re-apply flag NEED_SAVING as modeler is modified.
        /// </summary>
        /// <returns></returns>
        /// <param name="flag">Flag.</param>
        public int SetNeedSaving(int flag)
        {
            return helper.SetNeedSaving(flag);
        }

        /// <summary>
        /// Gets the flag NEED_SAVING.
        /// </summary>
        /// <returns></returns>
        public int GetNeedSaving()
        {
            return helper.GetNeedSaving();
        }

        /// <summary>
        /// Gets the process identifier.
        /// </summary>
        /// <returns>The process identifier.</returns>
        public int GetProcessId()
        {
            return helper.GetProcessId();
        }

        /// <summary>
        /// Refreshes the import feature.
        /// </summary>
        /// <returns>The replace import feature source.</returns>
        /// <param name="filePath">File path.</param>
        /// <param name="projectFolder">Project folder.</param>
        public void RefreshImportFeature(string filePath, string projectFolder)
        {
            helper.RefreshImportFeature(filePath, projectFolder);
        }

        /// <summary>
        /// Replaces the source of the import feature to a new source.
        /// </summary>
        /// <param name="originalSource">Original external input file.</param>
        /// <param name="newSource">New external input file.</param>
        /// <param name="projectFolder">Project folder.</param>
        public void ReplaceImportFeatureSource(string originalSource, string newSource, string projectFolder)
        {
            helper.ReplaceImportFeatureSource(originalSource, newSource, projectFolder);
        }

        /// <summary>
        /// Repair the import attach FeatureFileSource.
        /// </summary>
        /// <param name="originalSource">Original external input file, with relative path and may has special character (space or '%') and need encoding.</param>
        /// <param name="newSource">New external input file.</param>
        /// <param name="fileRepaired">Whether the input file already repaired to the new source.</param>
        public void RepairImportAttachFeatureFileSource(string originalSource, string newSource, bool fileRepaired)
        {
            helper.RepairImportAttachFeatureFileSource(originalSource, newSource, fileRepaired);
        }

        /// <summary>
        /// Unregisters the imported files.
        /// </summary>
        /// <returns>The imported files.</returns>
        public void UnregisterImportedFiles()
        {
            helper.UnregisterImportedFiles();
        }
        /// <summary>
        /// return model file name without the path
        /// </summary>
        /// <returns></returns>
        public string GetModelFile()
        {
            return helper.GetModelFile();
        }

        /// <summary>
        /// Set folder+file name for model file
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        public bool SetModelPathAndFile(string path, string fileName)
        {
            return helper.SetModelPathAndFile(path, fileName);
        }

        /// <summary>
        /// Calls to close SC (the UI or application will not close)
        /// </summary>
        public void ExitSpaceClaim()
        {
            helper.ExitSpaceClaim();
        }

        /// <summary>
        /// Calls to refresh the materials
        /// </summary>
        public void RefreshMaterials()
        {
            this.helper.RefreshMaterials();
        }

        #endregion
    }
}
