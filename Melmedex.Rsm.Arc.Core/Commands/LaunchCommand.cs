using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Commands
{
  ///<summary>
  /// Console app that can be used to send a launch command given a machineName, and with the right command (ArcLaunch)
  /// anything that is supplied as arguments after the machine's name, will be sent as the command line to launch on the given machine
  ///</summary>
  public static class LaunchCommand
  {
    ///<summary>
    /// Prints out a help message
    ///</summary>
    private static void PrintUsage()
    {
      // Same platform split as the other tools: .cmd wrapper on Windows, lower-case script name
      // elsewhere.
      var toolName = PlatformHelper.IsOnWindows ? "ArcLaunch.cmd" : "arclaunch";
      const string toolDescription = "ArcLaunch allows you to submit a sub job to ARC from within a current job execution session which will use the resources already assigned to this job.";
      var commandLine = new[] { toolName + " [-help] <Machine_Name> <Script_Name> [Script_Args]" };

      var argsAndDescs = new List<Tuple<string, string, string>>
                         {
                           new Tuple<string, string, string>("Machine_Name", "", "A machine name from the current job 'ARC_NODES'"),
                           new Tuple<string, string, string>("Script_Name", "", "The script or executable to run"),
                           new Tuple<string, string, string>("Script_Args", "", "Arguments associated with the script or executable"),
                         };

      const string postDescr = "";
      CommandLineUtilities.PrintUsageGeneric(toolDescription, commandLine, argsAndDescs, postDescr);
    }

    ///<summary>
    /// Process a launch request given the arguments provided
    /// All of the arguments are processed accordingly, and an appropriate error message is returned
    /// if a use error is detected
    ///</summary>
    ///<param name="args">The arguments to this request</param>
    ///<return>0 on success, other error codes otherwise</return>
    public static int ProcessRequest(string[] args)
    {
      return HandleServiceMode(args);
    }

    ///<summary>
    /// Does the main work for a launch request
    /// Parses the given arguments and creates the appropriate objects
    /// Displays some messages to the console and then marshalls the information off to the master to process
    /// and launch the job
    ///</summary>
    ///<param name="args">The arguments to this request</param>
    ///<return>0 on success, other error codes otherwise</return>
    private static int HandleServiceMode(string[] args)
    {
      // The help check is guarded by Any() because it reads args[0]; an empty argument list falls
      // through to the count check instead.
      if (args.Any() && CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
      {
        return 4;
      }

      // Machine and script names are both required; everything after them is passed as script
      // arguments.
      if (args.Length < 2)
      {
        Console.WriteLine(SystemMessage.Format("Not enough arguments were provided."));
        PrintUsage();
        return 1;
      }
      var machineName = args[0];
      var scriptName = args[1];

      // An empty ConvertibleList is built rather than null, so the request and the echo below
      // always have a list to work with.
      var scriptArgs = args.Length > 2 ? new ConvertibleList(args.Skip(2)) : new ConvertibleList(new List<string>());
      Console.WriteLine("Accepted Command {0} {1}", scriptName, scriptArgs.ToString("<{0}>"));

      var envVars = new Dictionary<string, string>();

      int currentJobId;

      // ARC_JOBID is set only inside a running job, so a missing or non-numeric value means the
      // tool was started outside a job and returns 2.
      if (!int.TryParse(Utilities.GetVariableFromEnvironmentAndAddToDictionary("ARC_JOBID", envVars), out currentJobId))
      {
        Console.WriteLine("The ARC JobId is invalid or not defined. Please check that this command is being used within a Job Environment.");
        return 2;
      }
      // ARC_NODES is only captured into envVars so it travels with the request; its value is not
      // checked here.
      Utilities.GetVariableFromEnvironmentAndAddToDictionary("ARC_NODES", envVars);

      var appDataDir = ApplicationConfiguration.DetermineArcDatabaseDirectory(null, true, false, ApplicationConfiguration.VersionInfo.VersionString);
      IPasswordDatabaseInteractor pwdb = new PasswordManager(System.IO.Path.Combine(appDataDir, ConfigurationSettings.PwDatabaseName));

      // Unlike the other tools, the launch targets the master named by the job environment rather
      // than the local host.
      var masterMachineName = Utilities.GetVariableFromEnvironmentAndAddToDictionary("ARC_MASTER_MACHINE", envVars);

      if (string.IsNullOrWhiteSpace(masterMachineName))
      {
        Console.WriteLine("The Master machine name variable was invalid or not defined.  Please check that this command is being used within a Job Environment.");
        return 2;
      }

      int errorCode;
      PasswordEntry entry = null;
      // Credentials are fetched after the environment checks, so a misplaced call fails before any
      // password prompt.
      if (!Utilities.TryGetPasswordWhenNeeded(pwdb, ref entry, out errorCode))
      {
        return errorCode;
      }


      var secureLaunchRequest = new ProcessRequest(currentJobId, machineName, scriptName, scriptArgs, envVars);

      var launchRequestHolder = new CredentialEntityInfo<ProcessRequest>(entry, secureLaunchRequest);

      Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString> comm = new Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString>(Validater, Utilities.OnCommandCommunicationFailure);
      // Launch waits three socket timeouts, like kill, to leave time for the process to start on
      // the remote node.
      var sendMessageResult = comm.SendObjectToRemoteMachine(
          masterMachineName,
          ConfigurationSettings.CommandPort,
          launchRequestHolder,
          (byte)MessageClassification.START_SECURE_LAUNCH_PROCESS,
          (byte)MessageClassification.STOP_SECURE_LAUNCH_PROCESS,
          "arcLaunch",
          "launch process for Job: " + currentJobId.ToString(System.Globalization.CultureInfo.InvariantCulture),
          CommunicationConfiguration.SocketTimeout * 3);

      if (!sendMessageResult)
      {
        // Returns 2 with no extra message; Validater or the failure handler has already reported
        // the cause.
        return 2;
      }

      return 0;
    }

    ///<summary>
    /// Called by the communicator for the service command, with the result of the service command
    /// Parses the result, and if everything is ok, will print out the process which was created
    /// and the machine it was created on
    /// Otherwise, there was an error processing, so an appropriate error message is displayed
    ///</summary>
    ///<param name="secureLaunchRequest">Information about the request</param>
    ///<param name="returnedText">The result text of the service command</param>
    ///<param name="communicationResult">The result of the communication to master (success, SoketTimedOut,
    /// CommandTimedOut, etc).  See CommunicationStrings.Cs</param>
    ///<returns>true if successful, false otherwise</returns>
    internal static bool Validater(CredentialEntityInfo<ProcessRequest> secureLaunchRequest,
        ConvertibleString returnedText, string communicationResult)
    {
      // The reply is split on "/\/\/"; on success it must contain exactly two non-empty parts, the
      // first being the process id.
      var resultParts = returnedText.Split(new[] { "/\\/\\/" }, StringSplitOptions.RemoveEmptyEntries);
      if (communicationResult == "success")
      {
        int processId = -1;
        // If the count or the id parse fails, the launch is reported as a bad format, even though
        // the master answered "success".
        if (resultParts.Length == 2 && int.TryParse(resultParts[0], out processId))
        {

          Console.WriteLine(SystemMessage.Format("Remote Process was successfully started as <{0}> on <{1}>",
              processId, secureLaunchRequest.InternalObject.MachineName));
          return true;
        }
        Console.WriteLine(SystemMessage.Format("Bad format was returned from remote process.  Check Master and Node logs for further information."));
        return false;
      }
      // Both the reply text and the communication result are shown, since either one may hold the
      // cause.
      Console.WriteLine(SystemMessage.Format("Process not Started. Error: {0} : {1}", returnedText, communicationResult));
      return false;
    }

  }
}
