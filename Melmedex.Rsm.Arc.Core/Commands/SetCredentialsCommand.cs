/*
 * Caches an encrypted password for the current user, or for a user named by a flag, in the ARC
 * password database. ProcessRequest first refuses special admin accounts and handles the help and
 * argument-count checks. It then calls TryProcessArgs to resolve the username, the machine scope
 * and the input mode. The password is read either key by key with masked echo or as one line from
 * standard input. It is encrypted with the username and added to the database, which is saved
 * before the password is read and again after the entry is added. Exit codes are 0 on success, 1
 * on bad arguments, 3 for refused admin accounts and 4 after help.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Rsm.GeneralUtilities;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Commands
{
    /// <summary>
    ///     Contains the entry point and all of the methods for the setcredentials command line application.
    /// </summary>
    public static class SetCredentialsCommand
    {
        /// <summary>
        /// Set to true by the -c flag in TryProcessArgs and read afterwards in ProcessRequest, so
        /// arguments must be parsed before this field is consulted; nothing in this class sets it
        /// back to false, and as a static field it keeps its value for any later call in the same
        /// process.
        /// </summary>
        private static bool _useAutomatedModeStandardInput;

        /// <summary>
        ///     Prints the usage to the command line.
        /// </summary>
        private static void PrintUsage()
        {
            // The command name shown in the usage text follows the platform: a .cmd name on
            // Windows and a lowercase name elsewhere.
            string filename = PlatformHelper.IsOnWindows ? "ArcCredentials.cmd" : "arccredentials";

            string shortDescription = "ArcCredentials caches passwords for later use by the currently logged in user.";

            string[] syntaxModels = { filename + " [-help] [-a User_Name]" };

            // Each tuple is a flag, the name of its value and its description, the shape
            // PrintUsageGeneric takes for its option table.
            var definitions = new List<Tuple<string, string, string>>
                              {
                                  new Tuple<string, string, string>
                                  ("-a",
                                   "UserName", "If specified, Use the alternate username for ARC logins from this account."),
                              };

            string infoPost = "If no options are provided, then automatically use the currently logged in user name.";
            CommandLineUtilities.PrintUsageGeneric(shortDescription, syntaxModels, definitions, infoPost);
        }

        public static int ProcessRequest(string[] args)
        {
            // The admin check runs before anything else, so such accounts get exit code 3 even
            // when they only ask for help.
            if (IdentityHelper.IsCurrentIdentitySpecialAdminAccount)
            {
                Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("System Admin accounts are not allowed to run jobs " +
                                                              "or cache their passwords"));
                return 3;
            }

            // Only the first argument is checked for a help request, with PrintUsage handed to the
            // check for printing; a match returns 4.
            if (args.Any() && CommandLineUtilities.CheckForHelpArgument(args, 0, PrintUsage))
            {
                return 4;
            }

            //Discover if the flags have correct values
            if (args.Length > 2)
            {
                // At most a flag and its value, such as "-a user1", are accepted; three or more
                // arguments stop here with exit code 1.
                Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Too many arguments were provided."));
                PrintUsage();
                return 1;
            }

            //try to parse args
            string username;
            string machine;
            MachineScope scope;
            bool argParseResult = TryProcessArgs(args, out username, out machine, out scope);
            if (argParseResult)
            {
                //get the password from the user
                bool useLocalWorkingDir = (!_useAutomatedModeStandardInput && ApplicationConfiguration.EnableDevelopmentFunctionality);
                string dbdir = ApplicationConfiguration.DetermineArcDatabaseDirectory(null, true, useLocalWorkingDir, ApplicationConfiguration.VersionInfo.VersionString);
                IPasswordDatabaseInteractor passwordDatabaseInteractor =
                    new PasswordManager(Path.Combine(dbdir, ConfigurationSettings.PwDatabaseName));
                // The database is saved once before any password is read, and again at the end
                // after the entry is added.
                passwordDatabaseInteractor.Save();

                // The wrapper is disposed in the finally block, so it is released whether reading
                // and encryption succeed or throw.
                var password = new SecureStringWrapper(false);
                byte[] encryptedPassword;
                try
                {
                    if (!_useAutomatedModeStandardInput)
                    {
                        // Enter and Escape both end entry, and Escape does not discard what was
                        // typed, so the characters entered so far are still encrypted and saved.
                        IEnumerable<ConsoleKey> terminatingCharacters = new List<ConsoleKey>{ConsoleKey.Enter , ConsoleKey.Escape};
                        
                        Console.WriteLine("");
                        Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Caching credentials for: {0} ", username));
                        Console.WriteLine();
                        Console.Write(Rsm.Utilities.Locale.SystemMessage.Format("Password: "));

                        ConsoleKeyInfo cki;
                        // Counts the asterisks currently on screen, so a backspace only moves the
                        // cursor back when there is one to erase.
                        int numberEnteredCharacters = 0;
                        do
                        {
                            // Passing true suppresses the key's echo, so the only thing shown is
                            // the asterisk written below.
                            cki = Console.ReadKey(true);
                            if (!terminatingCharacters.Contains(cki.Key))
                            {
                                //The Enter key signifies the end of the password
                                if (cki.Key == ConsoleKey.Backspace)
                                {
                                    // Backspace removes the last character and overwrites the last
                                    // asterisk by stepping back one column, writing a space and
                                    // stepping back again; typing a, b, Backspace, c, Enter leaves
                                    // the password "ac" and two asterisks on screen.
                                    password.RemoveLastChar();
                                    if (numberEnteredCharacters > 0)
                                    {
                                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                                        Console.Write(' ');
                                        Console.SetCursorPosition(Console.CursorLeft - 1, Console.CursorTop);
                                    }
                                    numberEnteredCharacters--;
                                }
                                else
                                {
                                    // Any other key, including other control keys, is appended as
                                    // its KeyChar.
                                    password.AppendChar(cki.KeyChar);
                                    Console.Write('*');
                                    numberEnteredCharacters++;
                                }
                            }
                        } while (!terminatingCharacters.Contains(cki.Key));
                        password.MakeReadOnly();
                    }
                    else
                    {
                        // In -c mode the prompt goes on its own line and the whole password is
                        // taken from a single line of standard input.
                        Console.WriteLine("password: ");
                        // Because the control character "ENTER" is passed while piping password in text file. 
                        // So cki = Console.ReadKey(true) is not working in that case. So modified - ReadLine
                        password.FromString(Console.ReadLine());
                    }
                    // The resolved username is passed to the encryption and is also the key the
                    // entry is stored under below, so both uses come from the same TryProcessArgs
                    // result.
                    encryptedPassword = EncryptionUtilities.EncryptSecureString(password, username, true);
                }
                finally
                {
                    password.Dispose();
                }

                Console.WriteLine();

                // The entry is stored under the resolved username with the scope chosen by the
                // flag, which is AllMachines by default.
                passwordDatabaseInteractor.AddPasswordEntry(username, encryptedPassword, scope);

                // Saves again so the store includes the entry just added.
                passwordDatabaseInteractor.Save();
            }
            else
            {
                // A false parse, which happens when a username flag has no value after it, prints
                // the usage and returns 1.
                PrintUsage();
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Walks the arguments once, left to right. Each of -l, -w and -a consumes the next
        /// argument as the username and sets the scope to AllLinuxMachines, AllWindowsMachines or
        /// AllMachines respectively. Only the first of these three takes effect, and -c may sit
        /// alongside any of them. It returns false only when one of the three username flags is the
        /// last argument.
        /// </summary>
        private static bool TryProcessArgs(string[] args, out string username, out string machine, out MachineScope scope)
        {
            machine = string.Empty;
            // Defaults used when no flag is given: the current identity with AllMachines scope.
            username = IdentityHelper.CurrentIdentity;
            scope = MachineScope.AllMachines;
            bool hasSetValues = false;
            if (args.Length > 0)
            {
                machine = string.Empty;
                for (int i = 0; i < args.Length; i++)
                {
                    // Only the first two characters, uppercased with the invariant culture, are
                    // compared, so "-a", "-A" and "-all" all match the -A case.
                    string flagTrim = args[i].ToUpper(CultureInfo.InvariantCulture).Trim().Substring(0, 2);
                    switch (flagTrim)
                    {
                        case "-L":
                            //When used with a username, this is the username to use for the passwords in the store.
                            if (hasSetValues)
                            {
                                // Once a username flag has been applied, any later one is reported
                                // and skipped, so the first of -l, -w and -a wins.
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format(
                                        "-l flag can not be used with -a flag.  -l flag is ignored."));
                                continue;
                            }
                            // The pre-increment moves i onto the value, and the loop's own
                            // increment then steps past it; "-l user1" sets username to "user1"
                            // and ends the loop.
                            if (++i >= args.Length)
                            {
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format("Need to specify a Linux user name after '-l' flag"));
                                return false;
                            }
                            username = args[i];
                            scope = MachineScope.AllLinuxMachines;
                            hasSetValues = true;
                            break;
                        case "-W":
                            //When used with a username, this is the username to use for the passwords in the store.
                            if (hasSetValues)
                            {
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format(
                                        "-w flag can not be used with -a flag.  -w flag is ignored."));
                                continue;
                            }
                            if (++i >= args.Length)
                            {
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format("Need to specify a Windows user name after '-w' flag"));
                                return false;
                            }
                            username = args[i];
                            scope = MachineScope.AllWindowsMachines;
                            hasSetValues = true;
                            break;
                        case "-A":
                            //When used alone, makes sure that the passwords in the store are cached with this flag.
                            if (hasSetValues)
                            {
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format(
                                        "-a flag can not be used with -l and -w flags.  -a flag is ignored."));
                                continue;
                            }
                            if (++i >= args.Length)
                            {
                                Console.WriteLine(
                                    Rsm.Utilities.Locale.SystemMessage.Format("Need to specify a user name after '-a' flag"));
                                return false;
                            }
                            username = args[i];
                            scope = MachineScope.AllMachines;
                            hasSetValues = true;
                            break;
                        case "-C":
                            //When used alone, Input is taken from standard input for the automated input mode. It turns off interactive mode.
                            _useAutomatedModeStandardInput = true;
                            break;
                        default:
                            // An unknown argument prints a message and the usage, but parsing goes
                            // on and the method still returns true, so ProcessRequest carries on
                            // with whatever values are set.
                            Console.WriteLine(Rsm.Utilities.Locale.SystemMessage.Format("Found unknown flag or parameter: {0}", args[i]));
                            Console.WriteLine("");
                            PrintUsage();
                            break;
                    }
                }
            }
            return true;
        }
    }
}
