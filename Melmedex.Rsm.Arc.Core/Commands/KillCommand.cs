using System;
using System.Collections.Generic;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Commands
{
  ///<summary>
  /// Console app that can be used to cancel a given job
  /// In order to cancel a job, one must be able to connect to master and be able to authenticate using their login credentials
  ///</summary>
  public static class KillCommand
  {
    ///<summary>
    /// Prints out a help message
    ///</summary>
    private static void PrintUsage()
    {
      // Windows users run the .cmd wrapper, other platforms the lower-case script name, so the
      // usage text shows the name the user actually typed.
      var toolName = PlatformHelper.IsOnWindows ? "ArcKill.cmd" : "arckill";
      const string toolDescription = "ArcKill allows you to cancel jobs running on ARC.";
      var commandLine = new[] { toolName + " [-help] <JobId>" };

      var argsAndDescs = new List<Tuple<string, string, string>>
                         {
                           new Tuple<string, string, string>("JobId", "", "Kill the ARC job with the specified JobId#"),
                         };

      const string postDescr = "";
      CommandLineUtilities.PrintUsageGeneric(toolDescription, commandLine, argsAndDescs, postDescr);
    }

    ///<summary>
    /// Processes a kill request given the arguments provided
    /// If too many or not enough arguments are provided, an appropriate error message is returned
    /// Otherwise the request is handled and sent to the master
    ///</summary>
    ///<param name="args">The given arguments to this switch</param>
    ///<return>0 if successful, an error code otherwise</return>
    public static int ProcessRequest(string[] args)
    {
      // Exactly one argument is accepted; both the missing and the extra case print usage and
      // return 1, the same code as an unparsable job id.
      if (args.Length < 1)
      {
        Console.Error.WriteLine("Not enough arguments.");
        PrintUsage();
        return 1;
      }
      if (args.Length > 1)
      {
        Console.Error.WriteLine("Too many arguments.");
        PrintUsage();
        return 1;
      }

      // The help check runs only after the count check, so "-help" is recognised only as the sole
      // argument; it returns 4 to tell help apart from success and errors.
      if (CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
      {
        return 4;
      }

      return HandleServiceMode(args);
    }

    ///<summary>
    /// Handle the kill request
    /// The args are parsed and the job number is acquired for the kill
    /// A cancel request is sent to the master, and an error message is shown if it fails
    ///</summary>
    ///<param name="args">The given arguments to this switch</param>
    ///<return>0 if successful, an error code otherwise</return>
    private static int HandleServiceMode(string[] args)
    {
      int jobNumber;
      // A non-numeric job id returns 1 without any message or usage text, unlike the count errors
      // above.
      if (int.TryParse(args[0], out jobNumber))
      {
        var appDataDir = ApplicationConfiguration.DetermineArcDatabaseDirectory(null, true, false, ApplicationConfiguration.VersionInfo.VersionString);
        IPasswordDatabaseInteractor pwdb = new PasswordManager(System.IO.Path.Combine(appDataDir, ConfigurationSettings.PwDatabaseName));

        int errorCode;
        PasswordEntry entry = null;
        // Credentials are loaded before any network traffic, so a failed password lookup returns
        // its own error code and nothing is sent.
        if (!Utilities.TryGetPasswordWhenNeeded(pwdb, ref entry, out errorCode))
        {
          return errorCode;
        }

        var cancelRequest = new ProcessRequest(jobNumber);

        var cancelRequestHolder = new CredentialEntityInfo<ProcessRequest>(entry, cancelRequest);

        // Validater prints the outcome of the exchange; the communication-failure handler is
        // shared with the other command tools.
        Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString> comm = new Communicator<CredentialEntityInfo<ProcessRequest>, ConvertibleString>(Validater, Utilities.OnCommandCommunicationFailure);
        // The kill goes to the local host rather than a job-specific master, and waits three
        // socket timeouts, since cancelling may take longer than a plain query.
        var sendMessageResult = comm.SendObjectToRemoteMachine(
            Utilities.GetHostName(),
            ConfigurationSettings.CommandPort,
            cancelRequestHolder,
            (byte)MessageClassification.START_KILL_PROCESS,
            (byte)MessageClassification.STOP_KILL_PROCESS,
            "arcKill",
            "kill job: " + cancelRequest.JobNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CommunicationConfiguration.SocketTimeout * 3);

        if (!sendMessageResult)
        {
          // Printed in addition to whatever Validater or the failure handler already wrote.
          Console.Error.WriteLine("There was an error killing the job.  Please consult the ARC logs and job working directory for more information.");
          return 2;
        }

      }
      else
      {
        return 1;
      }

      return 0;
    }

    ///<summary>
    /// Called by the communicator for the service command, with the result of the service command
    /// If the result indicates success, the success message is displayed on the console
    /// Otherwise, the error message is displayed on the console
    ///</summary>
    ///<param name="job">Information about the job</param>
    ///<param name="returnedText">The result text of the service command</param>
    ///<param name="communicationResult">The result of the communication to master (success, SoketTimedOut,
    /// CommandTimedOut, etc).  See CommunicationStrings.Cs</param>
    ///<returns>true if successful, false otherwise</returns>
    internal static bool Validater(CredentialEntityInfo<ProcessRequest> job, ConvertibleString returnedText,
        string communicationResult)
    {
      // Only the exact string "success" counts; any other communication result is treated as an
      // error and the returned text is shown.
      if (communicationResult == "success")
      {
        Console.WriteLine("Successfully killed job #" + job.InternalObject.JobNumber);
        return true;
      }

      Console.Error.WriteLine("ERROR: \n" + returnedText);
      return false;
    }
  }
}
