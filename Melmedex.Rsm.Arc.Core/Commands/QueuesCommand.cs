using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Commands
{
  /// <summary>
  /// Console app that can be used to list queue summary information for the cluster
  /// This is done by either showing a list of all queues, or a single queue
  /// </summary>
  public static class QueuesCommand
  {
    /// <summary>
    /// Processes a queue request
    /// Depending on the provided arguments, the long output type command can be selected, or
    /// a list of all queues will be displayed
    /// </summary>
    /// <param name="args">Arguments for the queues command</param>
    /// <returns>0 if successful, an error code otherwise</returns>
    public static int ProcessRequest(string[] args)
    {
      // No arguments lists every queue; one argument selects the detailed view of a queue matched
      // exactly, case-sensitive.
      if (args.Any())
      {
        if (CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
        {
          return 4;
        }
        if (args.Length > 1)
        {
          Console.WriteLine("Too many arguments were provided.");
          PrintUsage();
          return 1;
        }
        // The state is stored statically because Validater gets only the DataStore and the reply
        // from the communicator.
        _longOutputType = true;
        _longOutputQueueName = args[0];
      }
      return HandleServiceMode(args);
    }
    /// <summary>
    /// Displays the usage for the queues command
    /// </summary>
    private static void PrintUsage()
    {
      string toolName = PlatformHelper.IsOnWindows ? "ArcQueues.cmd" : "arcqueues";
      const string toolDescription = "ArcQueues allows you to get the available queues on ARC.";
      var commandLine = new[] { toolName + " [-help] [queueName]" };

      var argsAndDescs = new List<Tuple<string, string, string>>
                         {
                           new Tuple<string, string, string>("queueName", "", "If specified, Detail a single queue"),

                         };

      const string postDescr = "No arguments will display a list of all queue information";
      CommandLineUtilities.PrintUsageGeneric(toolDescription, commandLine, argsAndDescs, postDescr);
    }
    /// <summary>
    /// Sets up a communicator to handle the request of the queue information
    /// </summary>
    /// <param name="args">Unused parameter?  Keeping for more consistent interface for request handling</param>
    /// <returns>2 on error, 0 on success</returns>
    private static int HandleServiceMode(string[] args)
    {
      // This is the only tool that may start the ARC services itself before querying.
      bool startedService = Utilities.TryAutoStartArcServices();

      var data = new DataStore();

      if (startedService)
      {
        // A freshly started service is given 5 s to open its command port before the first
        // request.
        Thread.Sleep(5000);
      }

      Communicator<DataStore, ConvertibleString> comm = new Communicator<DataStore, ConvertibleString>(Validater, Utilities.OnCommandCommunicationFailure);
      bool sendMessageResult = comm.SendObjectToRemoteMachine(
          Utilities.GetHostName(),
          ConfigurationSettings.CommandPort,
          data,
          (byte)MessageClassification.START_GET_QUEUES,
          (byte)MessageClassification.STOP_GET_QUEUES,
          "ArcQueues",
          "Console Get All Queues");


      if (!sendMessageResult)
      {
        // The retry happens only if this call started the services; it waits a further 10 s, for
        // up to 15 s in total before the second attempt.
        if (startedService)
        {
          Thread.Sleep(10000);
          sendMessageResult = comm.SendObjectToRemoteMachine(
                        Utilities.GetHostName(),
                        ConfigurationSettings.CommandPort,
                        data,
                        (byte)MessageClassification.START_GET_QUEUES,
                        (byte)MessageClassification.STOP_GET_QUEUES,
                        "ArcQueues",
                        "Console Get All Queues");
        }
      }

      if (sendMessageResult)
      {
        return 0;
      }

      return 2;
    }
    /// <summary>
    /// Prints out a long output section using the appropriate data with a certain form
    /// </summary>
    /// <param name="queueData">The information to display</param>
    private static void PrintLongQueueOutput(string[] queueData)
    {
      Console.WriteLine();
      Console.WriteLine("Extended Queue information:");
      Console.WriteLine();
      int longest = GetLongestValueInList(Utilities.QueueFieldHeaders);
      // The check is whether any field contains "*", which then adds the legend after the table.
      var containsStars = queueData.Any("*".Contains);
      for (int i = 0; i < Utilities.QueueFieldHeaders.Length; i++)
      {
        Console.WriteLine("{0}   {1}", Utilities.QueueFieldHeaders[i].PadRight(longest), queueData[i]);
      }

      if (containsStars)
      {
        Utilities.PrintNodeResourceStarInfo();
      }

      Console.WriteLine();
    }
    /// <summary>
    /// Returns the longest value in a list of strings
    /// </summary>
    /// <param name="list">The list to check</param>
    /// <returns>The longest value</returns>
    private static int GetLongestValueInList(IEnumerable<string> list)
    {
      int longest = 0;
      foreach (var head in list)
      {
        longest = Math.Max(head.Length, longest);
      }
      return longest;
    }

    ///<summary>
    /// A serverValidater, called by the communicator for the queue information
    /// if the result contains an error, an appropriate error message is shown
    /// otherwise, a list of the queue information or a specific queue is shown depending on the switches
    /// that were given
    ///</summary>
    ///<param name="data">Data store object made for the operation</param>
    ///<param name="returnedText"> List of all of the queue Info objects that was returned by the communicator, each </param>
    ///<param name="communicationResult"><see cref="CommunicationStrings"/></param>
    ///<returns></returns>
    internal static bool Validater(DataStore data, ConvertibleString returnedText, string communicationResult)
    {
      if (!CommunicationStrings.IsFailureString(communicationResult))
      {
        // The reply is one flat list of fields, QueueFieldHeaders.Length per queue, separated by
        // "/\/\/"; empty fields are dropped, which shifts every field after them.
        var resultParts = returnedText.Split(new[] { "/\\/\\/" }, StringSplitOptions.RemoveEmptyEntries);

        if (_longOutputType)
        {
          // Only the first field of each group is compared with the queue name, stepping one whole
          // group at a time.
          for (int i = 0; i < resultParts.Length; i += Utilities.QueueFieldHeaders.Length)
          {
            if (resultParts[i] == _longOutputQueueName)
            {
              // If the last group is short, Take returns fewer fields than there are headers, and
              // PrintLongQueueOutput then indexes past the end.
              var queueData = resultParts.Skip(i).Take(Utilities.QueueFieldHeaders.Length).ToArray();
              PrintLongQueueOutput(queueData);
              return true;
            }
          }

          Console.WriteLine();
          Console.WriteLine("Counldn't locate the queue '{0}'", _longOutputQueueName);
          PrintUsage();
          // An unknown queue name still returns true, since the exchange itself succeeded.
          return true;
        }

        CommandLineUtilities.PrintTitleBar(Utilities.QueueFieldHeaders, Utilities.QueueFieldWidths, Utilities.QueueFieldSeperationDistance);
        var stars = resultParts.Any("*".Contains);

        int j = 0;
        // Rows are written only while a full group of fields remains; an empty reply writes no
        // rows and a trailing partial group is skipped.
        while (j + Utilities.QueueFieldHeaders.Length <= resultParts.Length)
        {
          for (int i = 0; i < Utilities.QueueFieldHeaders.Length; i++)
          {
            // Columns from index 6 onward pass true for the fourth PadCentered argument, unlike
            // the first six.
            Console.Write(CommandLineUtilities.PadCentered(resultParts[j++], Utilities.QueueFieldWidths[i], Utilities.QueueFieldSeperationDistance, i >= 6, true));
          }
          Console.WriteLine("");
        }

        Console.WriteLine();
        if (stars)
        {
          Utilities.PrintNodeResourceStarInfo();
        }
        Console.WriteLine();
        return true;
      }
      //We had a communication error, print that extra, and we are done.
      Console.WriteLine(SystemMessage.Format("Queues could not be acquired.  Error: {0}", returnedText));
      return false;
    }

    private static bool _longOutputType = false;
    private static string _longOutputQueueName = string.Empty;
  }
}
