using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Commands
{
  /// <summary>
  /// Console app that can be used to list node summary information for the cluster
  /// </summary>
  public static class NodesCommand
  {
    /// <summary>
    /// processes a node request
    /// Depending on the arguments provided, the long output type may be selected
    /// Or we will default to outputting a list of the nodes
    /// </summary>
    /// <param name="args">The arguments provided</param>
    /// <returns>0 if successful, an error code otherwise</returns>
    public static int ProcessRequest(string[] args)
    {
      // With no arguments the tool lists every node; one argument switches to the detailed view of
      // that single node.
      if (args.Any())
      {
        // The help check comes before the count check, so "-help" followed by extra arguments
        // still prints help and returns 4.
        if (CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
        {
          return 4;
        }
        if (args.Length > 1)
        {
          Console.WriteLine();
          Console.WriteLine("Too many arguments were provided.");
          PrintUsage();
          return 1;
        }
        // The flag and name are kept in static fields because Validater is invoked by the
        // communicator and gets only the DataStore and the reply.
        _longOutputType = true;
        // The name is lower-cased before validation and before it is sent, so a mixed-case node
        // name still matches.
        _longOutputMachineName = args[0].ToLower();
        if (!NetworkHelper.IsHostnameValid(_longOutputMachineName))
        {
          Console.WriteLine();
          Console.WriteLine("The hostname: {0} is not a valid hostname.", _longOutputMachineName);
          PrintUsage();
          return 1;
        }
      }

      return HandleServiceMode(args);
    }
    /// <summary>
    /// Prints a Usage message
    /// </summary>
    private static void PrintUsage()
    {
      string toolName = PlatformHelper.IsOnWindows ? "ArcNodes.cmd" : "arcnodes";
      const string toolDescription = "ArcNodes allows you to get the available resources for ARC.";
      var commandLine = new[] { toolName + " [-help] [nodeName]" };

      var argsAndDescs = new List<Tuple<string, string, string>>
                         {
                           new Tuple<string, string, string>("nodeName", "", "If specified, Detail a single execution node"),

                         };

      const string postDescr = "No arguments will display a list of all node information";
      CommandLineUtilities.PrintUsageGeneric(toolDescription, commandLine, argsAndDescs, postDescr);
    }
    /// <summary>
    /// Sets up a communicator to contact to handle the request of the node information
    /// </summary>
    /// <param name="args">Unused parameter?  Keeping for more consistent interface for request handling</param>
    /// <returns>SEnds 0 on success, 2 if there is a communication error</returns>
    private static int HandleServiceMode(string[] args)
    {
      // With no argument the name stays string.Empty, which is sent as the request data for the
      // full list.
      var data = new DataStore(_longOutputMachineName);

      Communicator<DataStore, ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>> comm =
          new Communicator<DataStore, ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>>(Validater, Utilities.OnCommandCommunicationFailure);

      // No timeout is passed, so the communicator's default applies, unlike kill and launch.
      var sendMessageResult = comm.SendObjectToRemoteMachine(
          Utilities.GetHostName(),
          ConfigurationSettings.CommandPort,
          data,
          (byte)MessageClassification.START_GET_NODELOAD,
          (byte)MessageClassification.STOP_GET_NODELOAD,
          "arcNodes",
          "get node load");

      if (sendMessageResult)
      {
        return 0;
      }

      return 2;
    }
    /// <summary>
    /// Prints out a long output section using the appropriate data with a certain form
    /// </summary>
    /// <param name="data">The information to display</param>
    private static void PrintLongNodeOutput(string[] data)
    {
      Console.WriteLine();
      Console.WriteLine("Extended Node information:");
      Console.WriteLine();
      // The headers are padded to the longest one so the values line up in a single column.
      int longest = GetLongestValueInList(Utilities.AdvancedSlaveFieldHeaders);
      var containsStars = false;
      // The data array must have at least as many entries as AdvancedSlaveFieldHeaders, or
      // indexing throws.
      for (int i = 0; i < Utilities.AdvancedSlaveFieldHeaders.Length; i++)
      {
        // A "*" in any value triggers the legend for starred resources, which is printed once
        // after all the rows.
        if (data[i].Contains("*"))
        {
          containsStars = true;
        }
        Console.WriteLine("{0}   {1}", Utilities.AdvancedSlaveFieldHeaders[i].PadRight(longest), data[i]);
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
      // An empty list gives 0, so PadRight then leaves the headers unchanged.
      int longest = 0;
      foreach (var head in list)
      {
        longest = Math.Max(head.Length, longest);
      }
      return longest;
    }
    ///<summary>
    /// A serverValidater, called by the communicator for the node information
    /// if the result contains an error, an appropriate error message is shown
    /// otherwise, a list of the node information or a specific node is shown depending on the switches
    /// that were given
    ///</summary>
    ///<param name="data">Data store object made for the operation</param>
    ///<param name="returnedNodeInfo"> List of all of the queue Info objects that was returned by the communicator, each </param>
    ///<param name="communicationResult"><see cref="CommunicationStrings"/></param>
    ///<returns></returns>
    internal static bool Validater(DataStore data, ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo> returnedNodeInfo, string communicationResult)
    {
      // Every result that IsFailureString does not flag is treated as success; the failure handler
      // already reports the others.
      if (!CommunicationStrings.IsFailureString(communicationResult))
      {
        if (_longOutputType)
        {
          // The detailed view expects exactly one entry; zero or several means the master did not
          // resolve the requested node.
          if (returnedNodeInfo.DictionaryData.Count != 1)
          {
            Console.WriteLine("A machine was specified but an improper list was returned with {0} entries.", returnedNodeInfo.DictionaryData.Count);
            return false;
          }

          var firstPair = returnedNodeInfo.DictionaryData.First();
          var resources = firstPair.Key.Data;
          var svrConfig = firstPair.Value;

          // Each pair of returned strings fills two columns, built from the current amount and
          // unit and the configured base amount and unit.
          var mem = Utilities.GetPrettyResourceString(resources.TotalMemory, resources.MemoryUnit, svrConfig.BaseResources.TotalMemory, svrConfig.BaseResources.MemoryUnit);
          var disk = Utilities.GetPrettyResourceString(resources.TotalDisk, resources.DiskUnit, svrConfig.BaseResources.TotalDisk, svrConfig.BaseResources.DiskUnit);

          var returnData = new[]
                               {
                                   data.Data, svrConfig.MasterMachineName, resources.Available.ToString(), 
                                   resources.ExecutionUnitCount.ToString(), svrConfig.BaseResources.ExecutionUnitCount.ToString(), 
                                   mem.Item1, mem.Item2, disk.Item1, disk.Item2,
                               };

          PrintLongNodeOutput(returnData);
          return true;
        }

        CommandLineUtilities.PrintDoubleTitleBar(Utilities.AdvancedSlaveFieldHeadersTop, Utilities.AdvancedSlaveFieldWidthsTop, Utilities.AdvancedSlaveFieldHeadersBottom, Utilities.AdvancedSlaveFieldWidthsBottom, Utilities.AdvancedSlaveFieldSeperationDistance);

        var containsStars = false;
        foreach (var nodeKvPair in returnedNodeInfo.DictionaryData)
        {
          var resources = nodeKvPair.Key.Data;
          var svrConfig = nodeKvPair.Value;

          var mem = Utilities.GetPrettyResourceString(resources.TotalMemory, resources.MemoryUnit, svrConfig.BaseResources.TotalMemory, svrConfig.BaseResources.MemoryUnit);
          var disk = Utilities.GetPrettyResourceString(resources.TotalDisk, resources.DiskUnit, svrConfig.BaseResources.TotalDisk, svrConfig.BaseResources.DiskUnit);

          var returnData = new[]
                               {
                                   nodeKvPair.Key.Key, svrConfig.MasterMachineName, resources.Available.ToString(), 
                                   resources.ExecutionUnitCount.ToString(), svrConfig.BaseResources.ExecutionUnitCount.ToString(), 
                                   mem.Item1, mem.Item2, disk.Item1, disk.Item2,
                               };

          // The loop runs over the bottom headers, so returnData must have at least that many
          // entries.
          for (int i = 0; i < Utilities.AdvancedSlaveFieldHeadersBottom.Length; i++)
          {
            if (returnData[i].Contains("*"))
            {
              containsStars = true;
            }
            // Ignore the edge cases.  Just center everything
            Console.Write(CommandLineUtilities.PadCentered(returnData[i], Utilities.AdvancedSlaveFieldWidthsBottom[i], Utilities.AdvancedSlaveFieldSeperationDistance, false, true));
          }
          Console.WriteLine();
        }

        if (containsStars)
        {
          Utilities.PrintNodeResourceStarInfo();
        }
        Console.WriteLine();

        return true;
      }
      return false;
    }

    private static bool _longOutputType = false;
    private static string _longOutputMachineName = string.Empty;
  }
}
