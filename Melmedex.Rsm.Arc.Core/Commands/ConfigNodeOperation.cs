/*
 * Changes an execution node's master host, core count and memory or disk limits from the command
 * line. ProcessOperationArgs checks the "modify <node>" form, queries the node over the
 * master-to-node port for its current settings (printing them as a table), seeds every field from
 * them, and then overrides only the options given. ExecuteOperation builds a new
 * SlaveNodeConfigInfo from the fields and sends it to the node; on success it queries and prints
 * the node's settings again. A failed query during parsing is passed to ExecuteOperation through
 * _operationFailed instead of being thrown.
 */
using System;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.GeneralUtilities;
using System.Globalization;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    internal class ConfigNodeOperation : AbstractConsoleOperation
    {
        /// <summary>
        /// Set when the node could not be queried during parsing; ExecuteOperation then returns an
        /// error without sending anything.
        /// </summary>
        private bool _operationFailed;
        private bool _modifySlave;
        private string _slaveName = string.Empty;
        private string _masterMachine;
        /// <summary>
        /// Taken from the node's current configuration; no option changes it.
        /// </summary>
        private int _port;
        private int _maxCores;
        /// <summary>
        /// Memory and disk limits are held as a number paired with a unit field, and both parts are
        /// replaced together.
        /// </summary>
        private double _maxMemory;
        private DataUnits _memoryUnits;
        /// <summary>
        /// _memorySet and _diskSet record that an -r option has already fixed that limit.
        /// </summary>
        private bool _memorySet;
        private double _maxDisk;
        private DataUnits _diskUnits;
        private bool _diskSet;

        public ConfigNodeOperation(string[] args) : base(args)
        {
        }


        protected override void ProcessOperationArgs()
        {
            // Index 1 must hold the modify keyword and index 2 the node name, so fewer than three
            // arguments are rejected.
            if (Args.Length < 3)
            {
                throw new ArgumentException(SystemMessage.Format("Not enough arguments"));
            }

            //Make sure that this is the modify command
            if (!Args[1].ToUpperInvariant().StartsWith("MOD"))
            {
                // Any word starting with MOD in any case is accepted, for example "mod" or
                // "Modify".
                throw new ArgumentException("Argument #2 should be 'modify'.");
            }

            _modifySlave =
                Args[1].ToUpperInvariant().StartsWith("MOD");

            // A name starting with "-" means an option was given where the node name belongs.
            if (Args[2].StartsWith("-"))
            {
                throw new ArgumentException("Argument #3 should be the execution node name.");
            }
            _slaveName = Args[2];
            SlaveNodeConfigInfo currConfigInfo;
            // Prints the node's settings before any change and returns them through
            // currConfigInfo. On failure the remaining arguments are left unparsed.
            bool slaveInformationAvailable = FillSlaveInformationIntoSlaveData(_slaveName, SystemMessage.Format("Execution node configuration before update:"), out currConfigInfo);
            if (!slaveInformationAvailable)
            {
                _operationFailed = true;
                return;
            }
            // Every field starts from the node's current values, so any option left out keeps what
            // the node has now.
            _masterMachine = currConfigInfo.MasterMachineName;
            _port = currConfigInfo.MasterCommunicationPortNumber;
            _maxCores = currConfigInfo.BaseResources.ExecutionUnitCount;
            _maxMemory = currConfigInfo.BaseResources.TotalMemory;
            _memoryUnits = currConfigInfo.BaseResources.MemoryUnit;
            _maxDisk = currConfigInfo.BaseResources.TotalDisk;
            _diskUnits = currConfigInfo.BaseResources.DiskUnit;

            //Start with number 3 because number 0, 1, 2 is an operator, cluster machine name, and cluster, which can stay by itself
            for (int i = 3; i < Args.Length; i++)
            {
                // Option names are matched case-insensitively, and each option takes the next
                // argument as its value, hence the ++i.
                if (Args[i].ToUpperInvariant().Equals("-MN"))
                {
                    _masterMachine = Args[++i];
                }
                else if (Args[i].ToUpperInvariant().Equals("-C"))
                {
                    if (!int.TryParse(Args[++i], out _maxCores))
                    {
                        if (Args[i].ToUpperInvariant() == "ALL")
                        {
                            // "all" uses the processor count of the machine running this command,
                            // not that of the node.
                            _maxCores = Environment.ProcessorCount;
                        }
                        else
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument, Expected an integer or 'all' but got: {0}", Args[i]));
                        }
                    }
                }
                else if (Args[i].ToUpperInvariant().Equals("-R"))
                {
                    i++;
                    DataUnits parsedMemoryUnits;
                    double parsedMemoryResource;
                    DataUnits parsedDiskUnits;
                    double parsedDiskResource;
                    // If the spec does not parse, this -r and its value are skipped with no error.
                    if (Utilities.TryParseResources(Args[i], out parsedMemoryUnits, out parsedMemoryResource, out parsedDiskUnits, out parsedDiskResource))
                    {
                        // Only the first -r that parses fixes each limit, so memory from "-r m:4gb
                        // -r m:8gb" stays at 4 GB. A negative parsed value means the resource was
                        // not given: the limit keeps the node's current value.
                        if (!_memorySet)
                        {
                            _memorySet = parsedMemoryResource >= 0;
                            if (_memorySet)
                            {
                                _maxMemory = parsedMemoryResource;
                                _memoryUnits = parsedMemoryUnits;
                            }
                            else
                            {
                                _maxMemory = currConfigInfo.BaseResources.TotalMemory;
                                _memoryUnits = currConfigInfo.BaseResources.MemoryUnit;
                            }
                        }
                        if (!_diskSet)
                        {
                            _diskSet = parsedDiskResource >= 0;
                            if (_diskSet)
                            {
                                _maxDisk = parsedDiskResource;
                                _diskUnits = parsedDiskUnits;
                            }
                            else
                            {
                                _maxDisk = currConfigInfo.BaseResources.TotalDisk;
                                _diskUnits = currConfigInfo.BaseResources.DiskUnit;
                            }
                        }
                    }

                }
                else
                {
                    // Any other option stops parsing with an exception.
                    throw new ArgumentException("Unknown option", Args[i]);
                }
            }
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine();
            Console.WriteLine("In order to add a new execution node, simply start the execution node services on that host.");
            Console.WriteLine();

            Console.WriteLine("Modify execution node node settings.");
            Console.WriteLine("    modify <machineName> <options> <arguments>");
            Console.WriteLine("        -mn <HostName>           (Master machine name)");
            Console.WriteLine("        -c  <Cores>              (Max cores assignable - default 'all')");
            Console.WriteLine("        -r  m:25[b|kb|mb|gb|tb]  (Max memory assignable - default mb)");
            Console.WriteLine("        -r  d:30[b|kb|mb|gb|tb]  (Max disk assignable - default mb)");
            Console.WriteLine("        -r  d:30tb,m:40b         (Multiple resource assignments)");

            Console.WriteLine();
        }

        protected override int ExecuteOperation()
        {
            // The failed query from parsing is reported with the communication error code.
            if (_operationFailed)
            {
                Console.WriteLine("There was an error performing the operation and it was stopped.");
                return (int)OperationResult.OperationCommandCommunicationError;
            }
            SlaveNodeConfigInfo configInfo;
            bool success;
            try
            {
                // The count is always sent as cores. The constructor can reject the values with
                // InvalidDataException, which is reported as a communication error without
                // contacting the node.
                configInfo = new SlaveNodeConfigInfo(_masterMachine, _port, new MachineResources(ExecutionUnits.Cores, _maxCores, _memoryUnits, _maxMemory, _diskUnits, _maxDisk, false));
            }
            catch (System.IO.InvalidDataException e)
            {
                Console.WriteLine(e.Message);
                return (int)OperationResult.OperationCommandCommunicationError;
            }
            success = SendSlaveInfoToSlaveForUpdate(_slaveName, configInfo);

            if (success)
            {
                // The after-modification table comes from a fresh query. Its result is ignored, so
                // success is returned even if that query fails.
                PrintSlaveInformation(_slaveName, "Current execution node setup after modification:");
                return (int)OperationResult.OperationCompleteNoErrors;
            }
            return (int)OperationResult.OperationCommandCommunicationError;
        }


        /// <summary>
        /// Queries the node only for the table it prints and discards the returned info.
        /// </summary>
        private static bool PrintSlaveInformation(string slaveName, string displayText)
        {
            SlaveNodeConfigInfo slaveInfoReturned;
            return FillSlaveInformationIntoSlaveData(slaveName, displayText, out slaveInfoReturned);
        }


        /// <summary>
        /// The lambda forwards to GetSlaveValidater with the display text and writes its out value
        /// into the captured slaveInfoRetuned, which is copied to slaveInfo after the send. If the
        /// validater is not reached, slaveInfo keeps the default SlaveNodeConfigInfo.
        /// </summary>
        private static bool FillSlaveInformationIntoSlaveData(string slaveName, string displayText, out SlaveNodeConfigInfo slaveInfo)
        {
            var slaveInfoRetuned = new SlaveNodeConfigInfo();
            var sendingString = new ConvertibleString(slaveName);
            var communicator = new Communicator<ConvertibleString, SlaveNodeConfigInfo>((sentName, returnedInfo, communicationResult) => GetSlaveValidater(sentName, returnedInfo, communicationResult, displayText, out slaveInfoRetuned), Utilities.OnCommandCommunicationFailure);
            // The node's own host name is the address, and the master-to-node port is used.
            bool success =
                communicator.SendObjectToRemoteMachine(
                    slaveName,
                    ConfigurationSettings.MasterToSlavePort,
                    sendingString,
                    (byte)MessageIntent.GetSlaveInfoToSlave,        //Get slave properties
                    (byte)MessageIntent.GetSlaveInfoFromSlave,
                    "config node",
                    "get execution node Info"
                    );
            slaveInfo = slaveInfoRetuned;
            return success;
        }

        /// <summary>
        /// Sends the full new configuration to the node; SetSlaveValidater decides the result from
        /// the reply.
        /// </summary>
        private static bool SendSlaveInfoToSlaveForUpdate(string slaveName, SlaveNodeConfigInfo slaveInfo)
        {
            var communicator = new Communicator<SlaveNodeConfigInfo, ConvertibleString>(SetSlaveValidater, Utilities.OnCommandCommunicationFailure);
            return
                communicator.SendObjectToRemoteMachine(
                    slaveName,
                    ConfigurationSettings.MasterToSlavePort,
                    slaveInfo,
                    (byte)MessageIntent.SetSlaveInfoToSlave,                // Set slave properties
                    (byte)MessageIntent.SetSlaveInfoFromSlave,
                    "config node",
                    "set execution node info"
                    );
        }

        #region Communicator Update Functions

        /// <summary>
        /// The title bar is printed whatever the outcome, so a failure message appears under an
        /// empty table. On success it writes one row of six centered cells: node name, master,
        /// port, core count with its unit mode, memory and disk.
        /// </summary>
        internal static bool GetSlaveValidater(ConvertibleString data, SlaveNodeConfigInfo returnedInfo, string communicationResult, string updateLineText, out SlaveNodeConfigInfo slaveInfo)
        {
            // Reset first so that the failure path hands back a default object and not the reply.
            slaveInfo = new SlaveNodeConfigInfo();
            Console.WriteLine();
            Console.WriteLine(updateLineText);

            CommandLineUtilities.PrintTitleBar(Utilities.SlaveFieldHeaders, Utilities.SlaveFieldWidths, Utilities.SlaveFieldSeperationDistance);

            if (!CommunicationStrings.IsFailureString(communicationResult))
            {
                // Memory and disk go through GetPrettyResourceString with 0 and MegaByte, and only
                // the display string in Item2 is used.
                var totalMemoryResource = Utilities.GetPrettyResourceString(0, DataUnits.MegaByte, returnedInfo.BaseResources.TotalMemory, returnedInfo.BaseResources.MemoryUnit);
                var totalDiskResource = Utilities.GetPrettyResourceString(0, DataUnits.MegaByte, returnedInfo.BaseResources.TotalDisk, returnedInfo.BaseResources.DiskUnit);
                var slaveInfoStrings =
                    new[]
                    {
                        (string)data,
                        returnedInfo.MasterMachineName,
                        returnedInfo.MasterCommunicationPortNumber.ToString(CultureInfo.InvariantCulture),
                        String.Format("{0}{1}", returnedInfo.BaseResources.ExecutionUnitCount.ToString(CultureInfo.InvariantCulture), returnedInfo.BaseResources.ExecutionUnitMode),
                        totalMemoryResource.Item2,
                        totalDiskResource.Item2
                    };
                
                // A "*" in any cell triggers the footnote printed after the row.
                var hasStarsToBePrinted = false;
                for (var i = 0; i < slaveInfoStrings.Length; i++)
                {
                    if (slaveInfoStrings[i].Contains("*")) hasStarsToBePrinted = true;
                    // Cell i uses width i, so the array order must match SlaveFieldWidths and the
                    // header order.
                    Console.Write(CommandLineUtilities.PadCentered(slaveInfoStrings[i], Utilities.SlaveFieldWidths[i], Utilities.SlaveFieldSeperationDistance, false, false));
                }

                // Place cursor at next line
                Console.WriteLine();

                if (hasStarsToBePrinted) Utilities.PrintNodeResourceStarInfo();

                // Place cursor at next line for next message
                Console.WriteLine();
                slaveInfo = returnedInfo;
                return true;
            }
            Console.WriteLine(SystemMessage.Format("Execution node config could not be acquired.  Error: {0}", communicationResult));
            return false;
        }

        internal static bool SetSlaveValidater(SlaveNodeConfigInfo data, ConvertibleString returnedText, string communicationResult)
        {

            // "no_response" is the success case here, and the reply text is echoed in both
            // outcomes.
            if (communicationResult == "no_response")
            {
                Console.WriteLine();
                Console.WriteLine(SystemMessage.Format("Execution node config updated: {0}", returnedText));
                return true;
            }

            Console.WriteLine(SystemMessage.Format("Execution node config could not be updated. {0}", returnedText));
            return false;
        }
        #endregion
    }
}
