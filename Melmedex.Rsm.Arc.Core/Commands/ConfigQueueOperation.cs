/*
 * Implements the queue sub-command of arcConfig. It parses add, remove or modify plus a queue
 * name, and for modify it first fetches and prints the queue's current settings so that switches
 * overwrite only the fields they name. ProcessOperationArgs fills the private fields, and
 * ExecuteOperation later reads them to build a queue entry and send it, with the matching message
 * intent, to this machine's command port. Fetching uses a Communicator whose reply handler prints
 * the queue table and picks out the named queue; updates use a handler that reports success only
 * on a "no_response" result. After a successful change the whole queue list is fetched and printed
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    /// <summary>
    /// Implements the "arcConfig queue" commmand"
    /// </summary>
    class ConfigQueueOperation : AbstractConsoleOperation
    {
        /// <summary>
        /// Once argument parsing returns without throwing, exactly one of the three sub-command
        /// flags is set, because an exact ADD and the REM and MOD prefixes cannot match the same
        /// word.
        /// </summary>
        private bool _addQueue;
        private bool _removeQueue;
        private bool _modifyQueue;
        /// <summary>
        /// Set when the fetch before a modify fails to communicate; ExecuteOperation then stops
        /// with exit code 2 before sending anything.
        /// </summary>
        private bool _operationFailed;
        private string _queueName = string.Empty;

        /// <summary>
        /// Only modify uses these settings; they start as the queue's current values and are then
        /// overwritten by any switches given.
        /// </summary>
        private bool _enabled;
        private int _priority;
        private TimeSpan _startTime;
        private TimeSpan _stopTime;
        private int _allowedJobs;
        private List<string> _allowedMachines;
        private List<string> _allowedUsers;
        /// <summary>
        /// The queue as read before modification; null after a successful fetch means no row
        /// matched the name.
        /// </summary>
        private DataEntityPair<QueueEntry> _previousData;

        public ConfigQueueOperation(string[] args)
            : base(args)
        {
        }

        protected override void ProcessOperationArgs()
        {
            if (Args.Length < 3)
            {
                // This shouldn't happen. The command must be given.
                throw new ArgumentException(SystemMessage.Format("Not enough arguments"));
            }

            // Args[1] is the sub-command and Args[2] the queue name, so at least three arguments
            // are required. Only the exact word ADD adds a queue, while any sub-command starting
            // with REM or MOD counts, so "remove" and "modify" may be shortened. A sub-command
            // matching none of the three is rejected.
            _addQueue = Args[1].ToUpperInvariant().Equals("ADD");
            _removeQueue = Args[1].ToUpperInvariant().StartsWith("REM");
            _modifyQueue = Args[1].ToUpperInvariant().StartsWith("MOD");
            if (!_addQueue && !_removeQueue && !_modifyQueue)
            {
                throw new ArgumentException(SystemMessage.Format("Unknown sub-command '{0}'", Args[1]));
            }
            // A name beginning with "-" is taken as a misplaced switch, so "modify -p 5" is
            // rejected rather than acting on a queue called "-p".
            if (Args[2].StartsWith("-"))
            {
                throw new ArgumentException("Argument #3 should be the queue name.");
            }
            _queueName = Args[2];

            if (_modifyQueue)
            {
                // The fetch prints the current queue table under the given heading and hands back
                // the row whose name equals _queueName exactly; a false result means the request
                // itself failed, which is recorded for ExecuteOperation instead of thrown.
                if (!FillQueueInformationIntoQueueData(_queueName, SystemMessage.Format("Queue list before update:"), out _previousData))
                {
                    _operationFailed = true;
                    return;
                }
                if (_previousData == null)
                {
                    throw new ArgumentException(SystemMessage.Format("Queue not found '{0}'", _queueName));
                }
                // Any status other than Disabled is read as enabled.
                _enabled = _previousData.Data.Status != QueueStatus.Disabled;
                _priority = _previousData.Data.Priority;
                _startTime = _previousData.Data.StartTime;
                _stopTime = _previousData.Data.StopTime;
                _allowedJobs = _previousData.Data.AllowedMaxNumberOfJobs;
                // ToList copies the fetched sequences into new lists held by this operation.
                _allowedMachines = _previousData.Data.AllowedMachineList.ToList();
                _allowedUsers = _previousData.Data.AllowedUserList.ToList();

                // If no switches are given just print the queue information.
                for (int i = 3; i < Args.Length; ++i)
                {
                    if (Args[i].ToUpperInvariant().Equals("-M"))
                    {
                        // Set machines
                        _allowedMachines = Utilities.ColonDelimitedToList(Args[++i], "None", true);
                        // Every parsed machine name must pass the hostname check; one bad entry
                        // rejects the whole command and reports both the entry and the raw
                        // argument.
                        foreach (string machine in _allowedMachines)
                        {
                            if (!NetworkHelper.IsHostnameValid(machine))
                            {
                                throw new ArgumentException(SystemMessage.Format("Error parsing machines argument. Parsed an invalid hostname: {0} from {1}", machine, Args[i]));
                            }
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-P"))
                    {
                        // Priority accepts a signed integer such as -10 or 42, as parsed by
                        // int.TryParse.
                        if (!int.TryParse(Args[++i], out _priority))
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument. Expected an + or - integer but got: {0}", Args[i]));
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-E"))
                    {
                        // bool.TryParse accepts True or False in any letter case, such as "false",
                        // and rejects "yes" or "1".
                        if (!bool.TryParse(Args[++i], out _enabled))
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument. Expected 'True' or 'False' but got: {0}", Args[i]));
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-N"))
                    {
                        // A literal * stores -1, the no-limit value from the usage text, and any
                        // other non-integer is rejected; after that, values below -1 are refused,
                        // so "-n -2" fails while "-n -1" behaves like "*".
                        if (!int.TryParse(Args[++i], out _allowedJobs))
                        {
                            if (Args[i].Trim() == "*") _allowedJobs = -1;
                            else throw new ArgumentException(SystemMessage.Format("Error parsing argument. Expected an + integer but got: {0}", Args[i]));
                        }
                        if (_allowedJobs < -1)
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument. Expected an + integer but got: {0}", Args[i]));
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-B"))
                    {
                        // TimeSpan.TryParse reads "08:30:00" as a span of 8 hours 30 minutes; the
                        // -q switch uses the same parse for the stop time.
                        if (!TimeSpan.TryParse(Args[++i], out _startTime))
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument. Expected a time in the format 'hh:mm:ss' but got: {0}", Args[i]));
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-Q"))
                    {
                        if (!TimeSpan.TryParse(Args[++i], out _stopTime))
                        {
                            throw new ArgumentException(SystemMessage.Format("Error parsing argument, Expected a time in the format 'hh:mm:ss' but got: {0}", Args[i]));
                        }
                    }
                    else if (Args[i].ToUpperInvariant().Equals("-U"))
                    {
                        // Set users
                        _allowedUsers = Utilities.ColonDelimitedToList(Args[++i], "", false);
                    }
                    else
                    {
                        throw new ArgumentException("Unknown option", Args[i]);
                    }
                }
            }
        }

        protected override void PrintOperationUsage()
        {
            System.Console.WriteLine();
            System.Console.WriteLine("Add a new queue.");
            System.Console.WriteLine("    add <queueName>");
            System.Console.WriteLine();
            System.Console.WriteLine("Remove an existing queue.");
            System.Console.WriteLine("    remove <queueName>");
            System.Console.WriteLine();
            System.Console.WriteLine("Modify an existing queue.");
            System.Console.WriteLine("    modify <queueName> <options> <arguments>");
            System.Console.WriteLine("        -m <machines>   (machine1:machine2:machine3...)");
            System.Console.WriteLine("        -p <priority>   (-255 to 255, high to low priority)");
            System.Console.WriteLine("        -e <enabled>    (True or False)");
            System.Console.WriteLine("        -n <numJobs>    (0-255 or * for No Limit)");
            System.Console.WriteLine("        -b <startTime>  (00:00:01)");
            System.Console.WriteLine("        -q <endTime>    (23:59:59)");
            System.Console.WriteLine("        -u <userList>   (all | user1:user2:userN)");
            System.Console.WriteLine();
        }

        /// <summary>
        /// Returns 0 when the request was sent and accepted and 2 on any failure. Add and remove
        /// send only the name with a default-constructed entry, while modify sends an entry built
        /// from the fields ProcessOperationArgs prepared.
        /// </summary>
        protected override int ExecuteOperation()
        {
            if (_operationFailed)
            {
                System.Console.WriteLine("There was an error performing the operation and it was stopped.");
                return 2;
            }

            if (_addQueue)
            {
                DataEntityPair<QueueEntry> queueData = new DataEntityPair<QueueEntry>(_queueName, new QueueEntry());
                bool operationSucceeded = SendQueueToMasterForUpdate(queueData, MessageIntent.AddQueuesToMaster);
                if (operationSucceeded)
                {
                    // The refreshed list is printed for display only; its result does not change
                    // the exit code.
                    PrintQueueInformation("Current queues after addition:");
                    return 0;
                }
                return 2;
            }

            if (_removeQueue)
            {
                DataEntityPair<QueueEntry> queueData = new DataEntityPair<QueueEntry>(_queueName, new QueueEntry());
                bool operationSucceeded = SendQueueToMasterForUpdate(queueData, MessageIntent.RemQueuesToMaster);
                if (operationSucceeded)
                {
                    PrintQueueInformation("Current queues after removal:");
                    return 0;
                }
                return 2;
            }

            // Reaching here means the modify sub-command, since argument parsing leaves no other
            // case.
            DataEntityPair<QueueEntry> qData;
            try
            {
                // The QueueEntry constructor can reject the combined settings by throwing
                // InvalidDataException, which is printed and mapped to exit code 2 before any
                // request is sent.
                qData = new DataEntityPair<QueueEntry>(_queueName, new QueueEntry(_priority, _startTime, _stopTime, _enabled, _allowedJobs, _allowedMachines, _allowedUsers));
            }
            catch (InvalidDataException ex)
            {
                System.Console.WriteLine(ex.Message);
                return 2;
            }
            bool modifySucceeded = SendQueueToMasterForUpdate(qData, MessageIntent.ModQueuesToMaster);
            if (modifySucceeded)
            {
                PrintQueueInformation("Current queues after modification:");
                return 0;
            }
            return 2;
        }

        /// <summary>
        /// Prints the queue information.
        /// </summary>
        /// <param name="displayText">Displays this text above the queues.</param>
        /// <returns>True if the operation succeeds, false otherwise.</returns>
        private static bool PrintQueueInformation(string displayText)
        {
            DataEntityPair<QueueEntry> queueInfo;
            // An empty name is passed and the returned row is discarded; only the printed table
            // matters here.
            return FillQueueInformationIntoQueueData("", displayText, out queueInfo);
        }

        /// <summary>
        /// Sends a command to the server asking it to either add or remove a queue.
        /// </summary>
        /// <param name="queueData">The queue to set.</param>
        /// <param name="intent">Either add or remove queue.</param>
        /// <returns>True if the operation succeeds, false otherwise.</returns>
        internal static bool SendQueueToMasterForUpdate(DataEntityPair<QueueEntry> queueData, MessageIntent intent)
        {
            // The reply is handled by SetQueuesValidater and communication failures by the shared
            // failure callback; the request goes to this machine's own host name on the configured
            // command port, with the intent byte selecting add, remove or modify.
            Communicator<DataEntityPair<QueueEntry>, ConvertibleString> comm = 
                new Communicator<DataEntityPair<QueueEntry>, ConvertibleString>(SetQueuesValidater, Utilities.OnCommandCommunicationFailure);
            return comm.SendObjectToRemoteMachine(Utilities.GetHostName(), ConfigurationSettings.CommandPort, queueData, (byte)intent, 
                (byte)CommandLineRespond.Off, "arcConfig queue", "set queue");
        }

        /// <summary>
        /// Acquires the possible queues and fills them into the data structure.
        /// </summary>
        /// <param name="queueName">The name of the queue to get. Empty string gets all queues.</param>
        /// <param name="displayText">The text to display before the queue list.</param>
        /// <param name="queueData">The queue(s) that were fetched from the server.</param>
        /// <returns>True if the operation succeeds, false otherwise.</returns>
        private static bool FillQueueInformationIntoQueueData(string queueName, string displayText, out DataEntityPair<QueueEntry> queueData)
        {
            // A local is needed because a lambda cannot capture an out parameter; the callback
            // writes the matched row into queueInfo, which is copied to queueData once the send
            // returns.
            DataEntityPair<QueueEntry> queueInfo = null;
            DataStore data = new DataStore(queueName);
            Communicator<DataStore, ConvertibleString> comm =
                new Communicator<DataStore, ConvertibleString>((storeData, returnText, commString) => GetQueuesValidater(storeData, returnText, commString, displayText, out queueInfo), Utilities.OnCommandCommunicationFailure);
            // Unlike updates, this request uses CommandLineRespond.Return and carries the queue
            // name in a DataStore, with the display heading passed to the handler through the
            // lambda.
            bool operationSucceeded = comm.SendObjectToRemoteMachine(Utilities.GetHostName(), ConfigurationSettings.CommandPort, data, (byte)MessageIntent.GetQueuesToMaster,
                (byte)CommandLineRespond.Return, "arcConfig queue", "get all queues");

            queueData = queueInfo;
            return operationSucceeded;
        }

        /// <summary>
        /// Prints the heading and title bar in every case, then either the queue table or the error
        /// text. It returns true only when the communication result is not a failure string, and it
        /// sets the out row only when a row's first field equals the requested name.
        /// </summary>
        internal static bool GetQueuesValidater(DataStore data, ConvertibleString returnedText, string communicationResult,
            string updateLineText, out DataEntityPair<QueueEntry> queueData)
        {
            queueData = null;

            // Print the queue list
            System.Console.WriteLine();
            System.Console.WriteLine(updateLineText);

            GeneralUtilities.CommandLineUtilities.PrintTitleBar(Utilities.QueueFieldHeaders, Utilities.QueueFieldWidths, Utilities.QueueFieldSeperationDistance);

            // If the command succeeded print the information. Else print error message.
            if (!CommunicationStrings.IsFailureString(communicationResult))
            {
                // The reply is one flat run of fields split on the separator string, each queue's
                // fields following one another in column order, with empty fields dropped.
                string[] lines = returnedText.Split(new string[] { "/\\/\\/" }, StringSplitOptions.RemoveEmptyEntries);
                int i = 0;

                // Rows are printed only while a full group of fields remains, so a reply with no
                // queues (the master then sends "no_response" as the text) prints no rows.
                while (i + Utilities.QueueFieldHeaders.Length <= lines.Length)
                {
                    // With H headers and 2H+1 fields the outer loop prints two rows and leaves the
                    // trailing field unprinted, because a third row would need 3H fields.
                    for (int j = 0; j < Utilities.QueueFieldHeaders.Length; ++j)
                    {
                        // get the queue info
                        if (j == 0 && data.Data == lines[i])
                        {
                            // Status is parsed ignoring case and mapped to enabled as in
                            // ProcessOperationArgs, and "*" in the job column becomes -1 to mirror
                            // the -n switch; a malformed field makes these Parse calls throw out
                            // of the handler instead of returning false.
                            bool enabled = (QueueStatus)Enum.Parse(typeof(QueueStatus), lines[i + 1], true) != QueueStatus.Disabled;
                            int priority = int.Parse(lines[i + 2]);
                            TimeSpan startTime = TimeSpan.Parse(lines[i + 3]);
                            TimeSpan endTime = TimeSpan.Parse(lines[i + 4]);
                            int jobs = lines[i + 5] == "*" ? -1 : int.Parse(lines[i + 5]);
                            List<string> machines = Utilities.ColonDelimitedToList(lines[i + 6], "None", true);
                            List<string> users = Utilities.ColonDelimitedToList(lines[i + 7], "None", false);
                            queueData = new DataEntityPair<QueueEntry>(data.Data,
                                new QueueEntry(priority, startTime, endTime, enabled, jobs, machines, users));
                        }
                        // The index i advances once per column.
                        System.Console.Write(GeneralUtilities.CommandLineUtilities.PadCentered(lines[i++], Utilities.QueueFieldWidths[j], Utilities.QueueFieldSeperationDistance, j >= 5, true));
                    }
                    System.Console.WriteLine("");
                }

                System.Console.WriteLine("\n");
                return true;
            }
            // The title bar has already been printed, so on failure the reply text follows it as
            // the error.
            System.Console.WriteLine(SystemMessage.Format("Queues could not be acquired.  Error: {0}", returnedText));
            return false;
        }

        internal static bool SetQueuesValidater(DataEntityPair<QueueEntry> data, ConvertibleString returnedText,
            string communicationResult)
        {
            // Only a communication result of exactly "no_response" counts as a successful update;
            // any other value prints the reply text and returns false.
            if (communicationResult == "no_response")
            {
                System.Console.WriteLine();
                System.Console.WriteLine(SystemMessage.Format("Queue updated: {0}", data.Key));
                return true;
            }

            System.Console.WriteLine(SystemMessage.Format("Queue could not be updated. {0}", returnedText));
            return false;
        }
    }
}
