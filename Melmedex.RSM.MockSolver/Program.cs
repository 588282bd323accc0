/*
 * Launches a test solver program under a chosen MPI launcher, driven by command-line options, and
 * passes back the launched program's console output and exit code. Main parses the arguments into
 * static fields. It then works out the version from the install folder layout if needed and writes
 * an optional directory listing. Next it builds the launcher path and a positional argument
 * string, and starts the launcher in the shared directory or the current directory. Every step
 * reads or changes the same static option fields, so ProcessArgs must run before DetermineVersion,
 * and DetermineVersion before GetSolverApplicationAndArguments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Melmedex.Rsm.Utilities;

namespace Melmedex.RSM.MockSolver
{
    internal static class Program
    {
        /// <summary>
        /// Folder names of the bundled Intel and IBM MPI installs under commonfiles/MPI, used when
        /// no MPI root variable supplies the location.
        /// </summary>
        private const string IntelMpiVersionDirectory = "5.1.3.223";
        private const string IbmMpiVersionDirectory = "9.1.4.2";

        /// <summary>
        /// Each value flag below consumes the next command-line token as its value. The three help
        /// flags take no value.
        /// </summary>
        private const string MpiFlag = "-mpi";
        private const string IterationCountFlag = "-iter";
        private const string LargeFileFlag = "-largeFile";
        private const string LargeFileNameFlag = "-largeFileName";
        private const string ScratchDirectoryFlag = "-scratchDir";
        private const string SharedDirectoryFlag = "-sharedDir";
        private const string MachineListFlag = "-machines";
        private const string NumberCoresFlag = "-numCores";
        private const string WaitTimeFlag = "-sleep";
        private const string EnvironmentVariableFlag = "-env";
        private const string ExitCodeFlag = "-exitCode";
        private const string ExecutableDirectoryFlag = "-exec";
        private const string VersionFlag = "-ver";
        private const string InputFileFlag = "-inp";
        private const string OutputFileFlag = "-outputFileName";
        private const string ProgressIntervalFlag = "-progress";
        private const string ProgressFileNameFlag = "-progressFileName";
        private const string InterruptFileNameFlag = "-interruptFileName";
        private const string InterruptCompleteFileNameFlag = "-interruptCompleteFileName";
        private const string DirectoryListingFileNameFlag = "-directoryListingFileName";
        private const string HelpFlag1 = "/?";
        private const string HelpFlag2 = "-h";
        private const string HelpFlag3 = "-help";

        /// <summary>
        /// Returns 1 for a parse failure or a help request, 1000 to 1003 or 1100 for the exception
        /// types caught below, and otherwise the launched process's own exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // Any exception while parsing, such as a long.Parse FormatException or an index
                // past the end when a flag has no value, prints the exception and usage and ends
                // with 1.
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception processing command line arguments \n {0}", ex);
                PrintUsage();
                return 1;
            }

            // This runs before the help check, so an explicit -ver or -exec is already known when
            // the version is worked out.
            DetermineVersion();

            if (_showHelp)
            {
                PrintUsage();
                return 1;
            }

            try
            {
                // The listing is written before the solver starts, so it shows the directory as it
                // was before the run.
                WriteDirectoryListingToFile();

                var solverApplicationAndArguments = GetSolverApplicationAndArguments();

                Console.WriteLine();
                Console.WriteLine("Running: {0} {1} (in {2})", solverApplicationAndArguments.Item1,
                    solverApplicationAndArguments.Item2, _sharedDirectory ?? Directory.GetCurrentDirectory());

                // Launcher and child share one working directory: the shared directory, or the
                // current directory when -sharedDir was not given. The hostfile written earlier
                // lands in that same place, so its relative name resolves for the launcher.
                return StartProcess(solverApplicationAndArguments.Item1, solverApplicationAndArguments.Item2,
                    _sharedDirectory ?? Directory.GetCurrentDirectory());
            }
            catch (ArgumentException ex)
            {
                Console.WriteLine("\n{0} : {1}", ex.GetType(), ex.Message);
                return 1000;
            }
            catch (NotSupportedException ex)
            {
                Console.WriteLine("\n{0} : {1}", ex.GetType(), ex.Message);
                return 1001;
            }
            catch (InvalidDataException ex)
            {
                Console.WriteLine("\n{0} : {1}", ex.GetType(), ex.Message);
                return 1002;
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine("\n{0} : {1}", ex.GetType(), ex.Message);
                return 1003;
            }
            catch (Win32Exception ex)
            {
                Console.WriteLine("\n{0} : {1}", ex.GetType(), ex.Message);
                return 1100;
            }
        }

        /// <summary>
        /// Lists every file under the scratch directory, or under the shared or current directory
        /// when no scratch directory was set. Nothing is written unless -directoryListingFileName
        /// was given.
        /// </summary>
        private static void WriteDirectoryListingToFile()
        {
            var directoryToEnumerate = string.IsNullOrWhiteSpace(_scratchDirectory) ? (_sharedDirectory ?? Directory.GetCurrentDirectory()) : _scratchDirectory;
            // The full recursive enumeration is made before the listing file is created, so a
            // newly created listing file does not list itself.
            var allFiles = Directory.EnumerateFiles(directoryToEnumerate, "*", SearchOption.AllDirectories).ToList();

            if (!string.IsNullOrWhiteSpace(_directoryListingFileName))
            { 
                if (!Path.IsPathRooted(_directoryListingFileName))
                {
                    // A relative listing name is placed inside the enumerated directory. The field
                    // is overwritten with the combined path, so the console line below shows the
                    // full path.
                    _directoryListingFileName = Path.Combine(directoryToEnumerate, _directoryListingFileName);
                }
                Console.WriteLine("Writing directory listing: {0}", _directoryListingFileName);
                // Turns each path into a relative path with forward slashes. For example, root
                // C:\work and file C:\work\sub\a.txt give \sub\a.txt, then /sub/a.txt, then
                // sub/a.txt.
                File.WriteAllLines(_directoryListingFileName, allFiles.Select(x=>x.Replace(directoryToEnumerate, "").Replace('\\', '/').TrimStart(new[]{'/'})));
            }
        }

        /// <summary>
        /// Only acts when neither -ver nor -exec was given. With -exec set, the version may stay
        /// null, and the argument builder then sends 000.
        /// </summary>
        private static void DetermineVersion()
        {
            if (string.IsNullOrEmpty(_version) && _executableDirectory == null)
            {
                Console.WriteLine("Determining Version Automatically.");
                // Starts from the folder holding this assembly and steps up two levels. An
                // assembly in C:\X\v182\RSM\bin resolves to C:\X\v182, whose name v182 yields
                // version 182.
                var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                directory = Path.Combine(directory, "..");
                directory = Path.Combine(directory, "..");
                directory = Path.GetFullPath(directory);
                var directoryName = Path.GetFileName(directory);
                if (directoryName.StartsWith(@"v"))
                {
                    _version = directoryName.Substring(1);
                }
                else
                {
                    // Any folder name two levels up that does not start with a lowercase v ends
                    // the run here. This call sits outside Main's try blocks.
                    throw new InvalidOperationException(string.Format(
                        "Couldn't Determine version from directory {0}.\n   Please Define the version number with the -ver <int> argument.\n",
                        directory));
                }
            }
        }

        /// <summary>
        /// Returns the launcher path as Item1 and the full launcher argument string as Item2. The
        /// argument string holds the launcher options, then the solver executable, then a fixed run
        /// of solver values.
        /// </summary>
        private static Tuple<string, string> GetSolverApplicationAndArguments()
        {
            // Without -exec, the solver folder is AWP_ROOT plus the version, then RSM/bin. For
            // example, version 182 reads AWP_ROOT182 and gives <that value>/RSM/bin. A blank
            // variable throws InvalidDataException, which Main maps to 1002.
            if (_executableDirectory == null)
            {
                _executableDirectory = Path.Combine(GetRequiredEnvironmentVariableOrThrow("AWP_ROOT" + _version), "RSM",
                    "bin");
            }

            string launcher = null;
            string testSolverRun = "";
            string mpiRoot = "";
            var argumentList = new ConvertibleList();


            // Windows and Linux differ in launcher paths, executable suffixes and allowed MPI
            // kinds. Even MpiMode.None runs through the bundled IBM mpirun, which the code further
            // down gives -np 1 unless -numCores is set.
            if (IsPlatformWindows())
            {
                switch (_mpiToUse)
                {
                    case MpiMode.None:
                        launcher = Path.Combine(_executableDirectory, "..", "..", "commonfiles", "MPI", "IBM",
                            IbmMpiVersionDirectory, "Winx64", "bin", "mpirun.exe");
                        testSolverRun = "RsmSolverTest_PC.exe";
                        break;
                    case MpiMode.Ibm:
                        // On Windows, the IBM and Intel modes need their root variables to be set.
                        // On Linux, the same modes fall back to the bundled copies instead.
                        mpiRoot = GetRequiredEnvironmentVariableOrThrow("MPI_ROOT");
                        launcher = Path.Combine(mpiRoot, "bin", "mpirun.exe");
                        testSolverRun = "RsmSolverTest_PC.exe";
                        break;
                    case MpiMode.Intel:
                        mpiRoot = GetRequiredEnvironmentVariableOrThrow("I_MPI_ROOT");
                        launcher = Path.Combine(mpiRoot, "intel64", "bin", "mpiexec.exe");
                        testSolverRun = "RsmSolverTest_INTEL.exe";
                        break;
                    case MpiMode.Ms:
                        // A bare name, so Windows resolves mpiexec through PATH when the process
                        // starts.
                        launcher = "mpiexec";
                        testSolverRun = "RsmSolverTest_MS.exe";
                        break;
                    case MpiMode.Open:
                        throw new InvalidOperationException(@"OpenMPI not allowed on Windows architecture.");
                    default:
                        throw new InvalidOperationException(
                            "You have chosen an Unsupported MPI type.  Please choose <Pc, Intel, Ms, or None>.");
                }
            }
            else //Linux
            {
                switch (_mpiToUse)
                {
                    case MpiMode.None:
                        launcher = Path.Combine(_executableDirectory, "..", "..", "commonfiles", "MPI", "IBM",
                            IbmMpiVersionDirectory, "linx64", "bin", "mpirun");
                        testSolverRun = "RsmSolverTest_PC.x";
                        break;
                    case MpiMode.Ibm:
                        // A missing or blank MPI_ROOT falls back to the bundled IBM install two
                        // levels above the solver folder.
                        mpiRoot = Environment.GetEnvironmentVariable("MPI_ROOT");
                        if (string.IsNullOrWhiteSpace(mpiRoot))
                        {
                            mpiRoot = Path.Combine(_executableDirectory, "..", "..", "commonfiles", "MPI", "IBM",
                                IbmMpiVersionDirectory, "linx64");
                        }
                        launcher = Path.Combine(mpiRoot, "bin", "mpirun");
                        testSolverRun = "RsmSolverTest_PC.x";
                        break;
                    case MpiMode.Intel:
                        mpiRoot = Environment.GetEnvironmentVariable("I_MPI_ROOT");
                        if (string.IsNullOrWhiteSpace(mpiRoot))
                        {
                            // The install folder two levels above the executable directory is
                            // taken first and the Intel path is then appended under it.
                            mpiRoot = Path.Combine(_executableDirectory, "..", "..");
                            //using the 5.1.3.223 release of Intel Mpi.
                            mpiRoot = Path.Combine(mpiRoot, "commonfiles", "MPI", "Intel", IntelMpiVersionDirectory,
                                "linx64");
                            // The current PATH and LD_LIBRARY_PATH are read before changing them,
                            // so the bundled lib and bin folders are put in front of the old
                            // values, joined with a colon. The child process inherits these
                            // changes because it is started from this process.
                            var path = Environment.GetEnvironmentVariable("PATH");
                            var ldLibraryPath = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
                            SetEnvironmentVariable("I_MPI_ROOT", mpiRoot, true);
                            SetEnvironmentVariable("LD_LIBRARY_PATH", Path.Combine(mpiRoot, "lib") + @":" + ldLibraryPath,
                                true);
                            SetEnvironmentVariable("PATH", Path.Combine(mpiRoot, "bin") + @":" + path, true);
                            //we pass this into the solver test in case he wants to check the environment variables for the process.
                            argumentList.Add("-envlist");
                            argumentList.Add("{I_MPI_ROOT,LD_LIBRARY_PATH,PATH}");
                        }

                        launcher = Path.Combine(mpiRoot, "bin", "mpirun");
                        testSolverRun = "RsmSolverTest_INTEL.x";
                        break;
                    case MpiMode.Open:
                        // A fixed system path. No environment variable is consulted for OpenMPI.
                        launcher = @"/usr/lib64/openmpi/bin/mpirun";
                        testSolverRun = "RsmSolverTest_OPEN.x";
                        break;
                    case MpiMode.Ms:
                        throw new InvalidOperationException(@"MSMPI not allowed on Linux architecture.");
                    default:
                        throw new InvalidOperationException(
                            "You have chosen an Unsupported MPI type.  Please choose <Pc, Intel, Open, or None>.");
                }
            }

            // The checks run after the launcher is chosen, so an MPI kind the platform does not
            // allow fails first, before any option conflict is reported.
            if (_mpiToUse == MpiMode.None && _machineList != null)
            {
                throw new InvalidOperationException(@"Cannot define any Machinelist with no MPI selected.");
            }

            if (_numberCores > 1 && _machineList != null)
            {
                throw new InvalidOperationException(@"Cannot define Number of Cores and MachineList at the same time");
            }

            if (_machineList != null && _mpiToUse == MpiMode.Open)
            {
                throw new NotSupportedException(@"Currently Open MPI with a machine list is not supported.  Only the -numCores argument is supported when using OpenMpi.");
            }

            if (_mpiToUse == MpiMode.Ms)
            {
                // MSMPI gets neither -np nor a hostfile, so mpiexec runs with its own defaults.
                if (_numberCores != 0 || _machineList != null)
                {
                    throw new InvalidOperationException(
                        @"Can not specify number of cores or machine list for MSMPI");
                }
            }
            else
            {
                // Cores take priority: a nonzero -numCores gives -np N. Otherwise a machine list
                // writes a hostfile. With neither, the run uses one process.
                if (_numberCores != 0)
                {
                    argumentList.Add("-np");
                    argumentList.Add(_numberCores.ToString(CultureInfo.InvariantCulture));
                }
                else if (_machineListArray != null)
                {
                    // The file is written to the shared or current directory, the same directory
                    // StartProcess uses as the working directory, so the bare name hostfile below
                    // resolves.
                    WriteHostsFileFromMachineList("hostfile", _machineListArray, _sharedDirectory);
                    argumentList.Add("-machinefile");
                    argumentList.Add("hostfile");
                }
                else
                {
                    argumentList.Add("-np");
                    argumentList.Add("1");
                }
            }

            // From here on, every slot is filled with a value or a placeholder, either None or a
            // number. That keeps the count and order of the solver values the same for every run.
            argumentList.Add(Path.Combine(_executableDirectory, testSolverRun));
            argumentList.Add(_version ?? "000");
            argumentList.Add(_environmentVariableName ?? "None");
            argumentList.Add(_communicationIterationCount.ToString(CultureInfo.InvariantCulture));
            // The shared directory is sent as "None" when -sharedDir was not given.
            argumentList.Add(_sharedDirectory ?? "None");
            argumentList.Add(_scratchDirectory ?? "None");
            argumentList.Add(_defaultExitCode.ToString(CultureInfo.InvariantCulture));
            argumentList.Add(_sleepTimeBeforeExit.ToString(CultureInfo.InvariantCulture));
            argumentList.Add(_largeFileSize.ToString(CultureInfo.InvariantCulture));
            argumentList.Add(_largeOutputFileName ?? "None");
            argumentList.Add(_inputFile ?? "None");
            argumentList.Add(_outputFileName ?? "None");

            argumentList.Add(_updateProgressFileInterval.ToString(CultureInfo.InvariantCulture));
            argumentList.Add(_progressFileName ?? "None");
            argumentList.Add(_interruptTriggerFileName ?? "None");
            argumentList.Add(_interruptCompleteFileName ?? "None");

            // The list is joined into one string through ConvertibleList, with a double quote
            // passed as the quote character.
            return new Tuple<string, string>(launcher,
                argumentList.GetQuotedStringForArgumentsWithSpaces("\""));
        }

        /// <summary>
        /// Sets the variable for this process only. The optional echo lets the console log show
        /// each variable the run changed.
        /// </summary>
        private static void SetEnvironmentVariable(string name, string value, bool echoToConsole)
        {
            if (echoToConsole)
            {
                Console.WriteLine(string.Format("Setting variable {0} : {1}", name, value));
            }
            Environment.SetEnvironmentVariable(name, value);
        }


        /// <summary>
        /// An empty or whitespace-only value counts as undefined, the same as a missing variable.
        /// </summary>
        private static string GetRequiredEnvironmentVariableOrThrow(string environmentVariableName)
        {
            var returnValue = Environment.GetEnvironmentVariable(environmentVariableName);
            if (string.IsNullOrWhiteSpace(returnValue))
            {
                throw new InvalidDataException("Required environment variable " + environmentVariableName +
                                               " was empty or undefined.");
            }
            return returnValue;
        }

        /// <summary>
        /// Tries the names in order and returns the first non-blank value. The out index holds that
        /// name's position; for names A and B with only B set, index is 1. If none are set, index
        /// ends at the last position and InvalidDataException is thrown.
        /// </summary>
        private static string GetFirstDefinedEnvironmentVariableOrThrow(out int index,
            params string[] environmentVariableNames)
        {
            index = -1;
            foreach (var env in environmentVariableNames)
            {
                try
                {
                    index++;
                    return GetRequiredEnvironmentVariableOrThrow(env);
                }
                catch (InvalidDataException)
                {
                }
            }

            throw new InvalidDataException(string.Format(
                "All environment variables in the list {0} were undefined.", string.Join(", ",
                    environmentVariableNames)));
        }

        /// <summary>
        /// The machine list alternates host and core count. For example, nodeA 2 nodeB 4 writes the
        /// lines nodeA:2 and nodeB:4. ProcessArgs already rejects lists of odd length, so every
        /// host line is finished by its count.
        /// </summary>
        private static void WriteHostsFileFromMachineList(string hostFileName, string[] machineList, string sharedDirectory)
        {
            // FileMode.Create replaces any hostfile left by an earlier run.
            using (var fileStream = File.Open(Path.Combine(sharedDirectory ?? Directory.GetCurrentDirectory(), hostFileName), FileMode.Create))
            using (var sw = new StreamWriter(fileStream))
            {
                for (var i = 0; i < machineList.Length; i++)
                {
                    if (i % 2 == 0) //o.  even. gets to match host pattern
                    {
                        sw.Write(machineList[i]);
                    }
                    else //1. odd, gts to match number of cores on previous host pattern
                    {
                        sw.WriteLine(@":" + machineList[i]);
                    }
                }

                sw.Flush();
            }
        }

        private static bool IsPlatformWindows()
        {
            // Any platform other than Unix or MacOSX, including unexpected PlatformID values, is
            // treated as Windows.
            return (Environment.OSVersion.Platform != PlatformID.Unix) &&
                   (Environment.OSVersion.Platform != PlatformID.MacOSX);
        }


        /// <summary>
        /// Walks the tokens once and fills the static fields. A flag's value is read with ++i, so
        /// the loop skips past it. A repeated flag keeps its last value.
        /// </summary>
        private static void ProcessArgs(string[] args)
        {
            var unknownOptions = new List<string>();

            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case IterationCountFlag:
                        // Numeric flags use long.Parse, so a non-numeric value throws and Main
                        // ends with 1.
                        _communicationIterationCount = long.Parse(args[++i]);
                        break;
                    case LargeFileFlag:
                        _largeFileSize = long.Parse(args[++i]);
                        break;
                    case LargeFileNameFlag:
                        _largeOutputFileName = args[++i];
                        break;
                    case NumberCoresFlag:
                        _numberCores = long.Parse(args[++i]);
                        break;
                    case WaitTimeFlag:
                        _sleepTimeBeforeExit = long.Parse(args[++i]);
                        break;
                    case ExitCodeFlag:
                        _defaultExitCode = long.Parse(args[++i]);
                        break;
                    case ProgressIntervalFlag:
                        _updateProgressFileInterval = long.Parse(args[++i]);
                        break;
                    case ProgressFileNameFlag:
                        _progressFileName = args[++i];
                        break;
                    case EnvironmentVariableFlag:
                        _environmentVariableName = args[++i];
                        break;
                    case VersionFlag:
                        _version = args[++i];
                        break;

                    case InputFileFlag:
                        _inputFile = args[++i];
                        break;
                    case OutputFileFlag:
                        _outputFileName = args[++i];
                        if (string.IsNullOrWhiteSpace(_outputFileName))
                        {
                            throw new ArgumentException("When Output File Name is defined, it is not allowed to be blank");
                        }

                        break;
                    case InterruptFileNameFlag:
                        _interruptTriggerFileName = args[++i];
                        if (string.IsNullOrWhiteSpace(_interruptTriggerFileName))
                        {
                            throw new ArgumentException("When Interrupt Trigger File Name is defined, it is not allowed to be blank");
                        }
                        break;
                    case InterruptCompleteFileNameFlag:
                        _interruptCompleteFileName = args[++i];
                        if (string.IsNullOrWhiteSpace(_interruptCompleteFileName))
                        {
                            throw new ArgumentException("When Interrupt Complete File Name is defined, it is not allowed to be blank");
                        }
                        break;

                    case ScratchDirectoryFlag:
                        // Unlike the other path flags, a blank scratch directory is accepted and
                        // means no scratch, so the listing and the solver fall back to the shared
                        // or current directory.
                        _scratchDirectory = args[++i];
                        if (string.IsNullOrWhiteSpace(_scratchDirectory))
                        {
                            _scratchDirectory = null;
                        }

                        break;
                    case SharedDirectoryFlag:
                        _sharedDirectory = args[++i];
                        if (string.IsNullOrWhiteSpace(_sharedDirectory))
                        {
                            throw new ArgumentException("When Shared Directory is defined, it is not allowed to be blank");
                        }
                        // The shared directory is checked now because it later becomes the working
                        // directory, the hostfile location and the listing root.
                        if (!Directory.Exists(_sharedDirectory))
                        {
                            throw new ArgumentException(
                                string.Format("Shared directory is defined as {0}, but doesn't exist on this machine.",
                                    _sharedDirectory));
                        }

                        break;
                    case ExecutableDirectoryFlag:
                        _executableDirectory = args[++i];
                        if (string.IsNullOrWhiteSpace(_executableDirectory))
                        {
                            throw new ArgumentException("When Exectuable Directory is defined, it is not allowed to be blank");
                        }
                        break;
                    case MachineListFlag:
                        _machineList = args[++i];
                        if (string.IsNullOrWhiteSpace(_machineList))
                        {
                            throw new ArgumentException("When machineList is defined, it is not allowed to be blank");
                        }
                        // Colons become spaces before splitting, so nodeA:2:nodeB:4 becomes nodeA,
                        // 2, nodeB, 4. RemoveEmptyEntries drops gaps from doubled separators.
                        // After this, _machineList holds the space-separated form, not the
                        // original text.
                        _machineList = _machineList.Replace(':', ' '); //tokenize based on spaces.
                        _machineListArray = _machineList.Split(new[] {" "}, StringSplitOptions.RemoveEmptyEntries);
                        if (_machineListArray.Length%2 != 0)
                        {
                            throw new ArgumentException(string.Format("Invalid Machine List {0}", _machineList));
                        }
                        break;
                    case MpiFlag:
                        // Matching ignores case, and numeric text such as 2 also parses (to
                        // Intel). If that fails and the text is longer than three characters, the
                        // last three are dropped, so IntelMpi becomes Intel; Enum.Parse then
                        // throws for anything still unknown. A failed value of three characters or
                        // fewer leaves the mode at None, because TryParse sets its out value to
                        // the default.
                        if (!Enum.TryParse(args[++i], true, out _mpiToUse))
                        {
                            if (args[i].Length > 3)
                            {
                                var interimResult = args[i].Remove(args[i].Length - 3);
                                _mpiToUse = (MpiMode) Enum.Parse(typeof (MpiMode), interimResult, true);
                            }
                        }

                        break;
                    case DirectoryListingFileNameFlag:
                        _directoryListingFileName = args[++i];
                        if (string.IsNullOrWhiteSpace(_directoryListingFileName))
                        {
                            throw new ArgumentException("When Directory Listing is defined, it is not allowed to be blank");
                        }
                        break;
                    case HelpFlag1:
                    case HelpFlag2:
                    case HelpFlag3:
                        _showHelp = true;
                        break;
                    default:
                        // An unknown token is reported together with the token after it, and both
                        // are skipped. The unknown option also turns on help, so Main prints usage
                        // and returns 1.
                        unknownOptions.Add(args[i] + @" " + args[++i]);
                        _showHelp = true;
                        break;
                }
            }

            // Unknown options are printed after the whole list has been scanned. Any exception
            // thrown earlier stops the loop before these lines are printed.
            foreach (var option in unknownOptions)
            {
                Console.WriteLine(string.Format("Unknown option: {0}", option));
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine();
            // Only the program name shown depends on the platform. The flag text is the same
            // everywhere.
            Console.WriteLine(Environment.OSVersion.Platform == PlatformID.Unix
                ? string.Format("Usage: {0}", "rsmmocksolver [all flags optional]")
                : string.Format("Usage: {0}", "RSMMockSolver.exe [all flags optional]"));
            Console.WriteLine();
            Console.WriteLine(string.Format("    -help: Show help information (ignore other options).", new object[0]));
            Console.WriteLine();
            Console.WriteLine("    Optional flags:");
            Console.WriteLine();
            foreach (var option in OptionFlagsList)
            {
                Console.WriteLine("      " + option.Key + ": " + option.Value);
            }

            // The development flags are only listed in help when the configuration switch is on.
            // ProcessArgs accepts them either way.
            if (!ApplicationConfiguration.EnableDevelopmentFunctionality)
            {
                return;
            }

            foreach (var option in DevelopmentOptionFlagsList)
            {
                Console.WriteLine("      " + option.Key + ": " + option.Value);
            }
        }

        /// <summary>
        /// Runs the launcher with both output streams redirected. UseShellExecute must be false for
        /// redirection, and that also makes the child inherit this process's environment changes.
        /// Returns the child's exit code unchanged.
        /// </summary>
        private static int StartProcess(string application, string args, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(application, args)
            {
                WorkingDirectory = workingDirectory,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };

            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new ApplicationException("Could not start the Mpi process.");
                }

                process.OutputDataReceived += proc_OutputDataReceived;
                process.ErrorDataReceived += proc_ErrorDataReceived;
                // Reading both streams asynchronously keeps either pipe from filling up and
                // stalling the child while this thread waits.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // WaitForExit with no timeout also waits for the async readers to reach end of
                // stream, so all forwarded output is printed before the exit code is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Standard error is forwarded to standard output, so both streams end up mixed in one
        /// console stream. At end of stream, e.Data is null and an empty line is written.
        /// </summary>
        private static void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        private static void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }


        /// <summary>
        /// Each entry pairs a public flag with its help text, and PrintUsage prints one line per
        /// entry.
        /// </summary>
        private static readonly IDictionary<string, string> OptionFlagsList = new Dictionary<string, string>
        {
            {
                SharedDirectoryFlag,
                @"<directory> to change to before running the solver (default current directory)"
            },
            {
                ScratchDirectoryFlag,
                @"<directory> to use for local scratch operations (default No Local Scratch)"
            },
            { MpiFlag, @"<Ibm, Intel, Open, or Ms> set the mpi you wish to use (default None/Serial)" },
            { InputFileFlag, @"<filePath> sets the input file for the solver to use (default No Input File)" },
            { OutputFileFlag,@"<filePath> sets the name [and relative path] of the output file for the solver to use (default outputFile.out)" },
            { ExitCodeFlag, @"<code> changes the default exit code (default 0)" },
            { LargeFileFlag, @"<size> sets the size in MB of the output files created (default 0 - No File Created)" },
            {
                LargeFileNameFlag,
                @"<name> sets the default name [and relative path] for the output files that will be appended with _{rank #}_output.dat (default dataFromRank_)"
            },
            {
                WaitTimeFlag,
                @"<count> additional wait time in seconds after the communication testing is complete. (default 0)"
            },
            { ProgressIntervalFlag, @"<count> wait time in seconds between updating" },
            {
                ProgressFileNameFlag,
                @"<name> sets the name [and relative path] for the progress file that will be written (default progressFile.prog)"
            },
            {
                InterruptFileNameFlag,
                @"<name> sets the name for the interrupt file that the solver will expect to trigger an interrupt (default interrupt.rsmint)"
            },
            {
                EnvironmentVariableFlag,
                @"<name> the name of a variable that you wish to verify is set for each process. (default 0)"
            },
            { NumberCoresFlag, @"<count> if using single machine, number of cores to use. (default 1)" },
            {
                MachineListFlag,
                @"<machineA:2:machineB:2> if using more than this machine, list of hosts and associated core counts to use."
            },
            { IterationCountFlag, @"<count> changes the number of test communication iterations (default 100)" }
        };

        /// <summary>
        /// Help text for flags that are only listed when development functionality is turned on in
        /// ApplicationConfiguration.
        /// </summary>
        private static readonly IDictionary<string, string> DevelopmentOptionFlagsList = new Dictionary<string, string>
        {
            {
                VersionFlag,
                @"<count> the version number that should be used for determining the AWP_ROOTXXX variable. (default Searches the path for v170 pattern)."
            },
            {
                ExecutableDirectoryFlag,
                @"<directory> where the RsmSolverTest executables can be found (default AWP_ROOT182/RSM/bin/)"
            },
            {
                InterruptCompleteFileNameFlag,
                @"<filePath> sets the filename to write when an interrupt has been successfully handled."
            },
            {
                DirectoryListingFileNameFlag,
                @"<filePath> sets the filename to write an initial directory listing."
            }
        };


        /// <summary>
        /// Zero means -numCores was not given, so the launcher gets -np 1 unless a machine list is
        /// set.
        /// </summary>
        private static long _numberCores = 0;
        private static long _largeFileSize = 0;
        private static long _sleepTimeBeforeExit = 0;
        private static long _defaultExitCode = 0;
        /// <summary>
        /// Sent to the solver as its communication iteration count when -iter is not given.
        /// </summary>
        private static long _communicationIterationCount = 100;
        private static long _updateProgressFileInterval = 00;

        /// <summary>
        /// None still runs through the bundled IBM launcher. It does not bypass MPI.
        /// </summary>
        private static MpiMode _mpiToUse = MpiMode.None;
        private static string _scratchDirectory = null;
        private static string _sharedDirectory = null;
        private static string _machineList = null;
        /// <summary>
        /// Alternating host names and core counts, always of even length once set. It is null when
        /// no -machines flag was given.
        /// </summary>
        private static string[] _machineListArray = null;
        /// <summary>
        /// When left null, it is filled from AWP_ROOT plus the version while the arguments are
        /// built.
        /// </summary>
        private static string _executableDirectory = null;

        private static string _environmentVariableName = null;
        private static string _version = null;
        private static string _inputFile = null;
        private static string _outputFileName = null;
        private static string _largeOutputFileName = null;

        private static string _progressFileName = null;
        private static string _interruptTriggerFileName = null;
        private static string _interruptCompleteFileName = null;
        private static string _directoryListingFileName = null;

        private static bool _showHelp = false;

        /// <summary>
        /// The names are matched without regard to case by the -mpi flag, and the numbers given
        /// here also parse as their members.
        /// </summary>
        private enum MpiMode
        {
            None = 0,
            Ibm = 1,
            Intel = 2,
            Ms = 3,
            Open = 4
        }
    }
}
