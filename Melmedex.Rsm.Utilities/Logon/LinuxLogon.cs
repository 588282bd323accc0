/*
 * Runs commands as another Linux user: it builds a shell command line, wraps it in su (or sudo
 * then su when the current identity is root, optionally inside Python's pty.spawn), spawns it
 * through CommandExpectProcess and types the password when a prompt appears. Both credential
 * forms, SecureStringWrapper and PasswordEntry, are captured in lambdas, so a single generic path
 * handles logon checks, command runs and password entry. A logon is verified by running whoami as
 * the user and matching its output. PostLogonTasks then reuses the environment stored by the last
 * LogonUser call. Spawning and logon each make at most MaxRetries attempts, pausing RetrySleepTime
 * between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.ProcessUtils;

namespace Melmedex.Rsm.Utilities.Logon
{
    /// <summary>
    /// This class will handle all the linux specific login operations.
    /// </summary>
    public partial class LinuxLogon : GenericLogon
    {
        /// <summary>
        /// Shape of the process factory handed to LogonUserGeneric; each LogonUser overload fills
        /// it with a lambda that has already captured its own credential object.
        /// </summary>
        private delegate CommandExpectProcess RunAsProcessDelegate(String application,
            ConvertibleList arguments,
            String user,
            String workingDirectory,
            Boolean doRetry,
            IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths,
            Boolean checkSpecialPasswordPrompt,
            string shell,
            string[] profilesToSource);

        /// <summary>
        /// Credential-free spawn signature used by GetRunAsProcessGeneric; the lambdas building it
        /// capture the password or PasswordEntry, so decryption happens only when a spawn actually
        /// runs.
        /// </summary>
        private delegate CommandExpectProcess ProcessSpawnDelegate(String application,
            String arguments,
            String processStartDirectory,
            String user,
            Boolean checkSpecialPasswordPrompt, IDictionary<string, string> environment);

        /// <summary>
        /// A space or a dollar sign in an application path, argument, profile path or environment
        /// key or value makes it get wrapped in escaped double quotes.
        /// </summary>
        private static readonly char[] SupportedSpecialCharactersThatRequireQuoting = { ' ', '$' };

        /// <summary>
        /// Optional extra prompt pattern from the Global configuration section; when it is not
        /// blank, it is appended with "|" as one more alternative in every password prompt regex.
        /// </summary>
        private static readonly String AdditionalPasswordPrompt = AppSettingsConfiguration.GetSection("Global").Get<string>("AlternateAllowedPrompt");

        /// <summary>
        /// Read once when the type is first used; when it is true, su and sudo are launched through
        /// Python's pty.spawn instead of being run directly.
        /// </summary>
        private static readonly bool UsePtySpawnForLinuxLogin = AppSettingsConfiguration.GetSection("Global").Get<bool>("PythonSpawnForLinuxLogin");

        /// <summary>
        /// Matches the password prompt in several languages; only the capitalised English word is
        /// listed here, while the second-prompt regex also adds lowercase "password".
        /// </summary>
        private const String DefaultExpectedPasswordRegex = "(Password)|(パスワード)|(Passwort)|(Mot de passe)|(Contraseña)";

        /// <summary>
        /// LogonUserGeneric sleeps this as ten one-second sleeps, and GetRunAsProcessGeneric sleeps
        /// it as a single 10 000 ms sleep.
        /// </summary>
        private const Int32 RetrySleepTime = 10; //In seconds

        /// <summary>
        /// Total number of attempts, not extra retries: 2 means one first try plus at most one
        /// retry.
        /// </summary>
        private const Int32 MaxRetries = 2;

        /// <summary>
        /// Set by every LogonUser call and read by PostLogonTasks, so PostLogonTasks passes null
        /// unless a logon has run first on this instance.
        /// </summary>
        IDictionary<string, string> _logonEnvironment;

        public LinuxLogon()
        {
            // Starts empty, so no profile files are sourced until a caller adds paths.
            ProfilePathsToSource = new List<string>();
            // The shell name is passed to su -s and also decides whether setenv (csh) or export
            // syntax is used for the environment.
            LinuxShellToUse = AppSettingsConfiguration.GlobalSettings.Get<string>("LinuxShellToUse");
        }

        public List<string> ProfilePathsToSource { get; set; }
        public string LinuxShellToUse { get; set; }

        /// <summary>
        /// Implementation of Generic Logon Login User
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="domain">domain</param>
        /// <param name="password">password</param>
        /// <param name="type">type</param>
        /// <param name="provider">provider</param>
        /// <param name="doRetry">do retry</param>
        public override IntPtr LogonUser(String user,
            String domain,
            SecureStringWrapper password,
            ProcessUtils.LogonType type,
            ProcessUtils.LogonProvider provider,
            Boolean doRetry)
        {
            // Domain, logon type and provider are not used on Linux; an empty environment is
            // passed, so this call also resets _logonEnvironment to an empty dictionary.
            return LogonUser(user, password, doRetry, new Dictionary<string, string>());
        }

        /// <summary>
        ///     Implementation of Generic Logon Login User
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="domain">domain</param>
        /// <param name="credentials">password</param>
        /// <param name="type">type</param>
        /// <param name="provider">provider</param>
        /// <param name="doRetry">do retry</param>
        /// <param name="environment">environment</param>
        public override IntPtr LogonUser(String currentuser,
            String user,
            String domain,
            PasswordEntry credentials,
            ProcessUtils.LogonType type,
            ProcessUtils.LogonProvider provider,
            Boolean doRetry, IDictionary<string, string> environment)
        {
            // currentuser, domain, type and provider are not used; the PasswordEntry is decrypted
            // later, once for each spawn.
            return LogonUser(user, credentials, doRetry, environment);
        }

        /// <summary>
        /// logoff user
        /// </summary>
        public override void LogOffUser()
        {
        }

        /// <summary>
        /// Sends SIGKILL by running "kill -9 &lt;pid&gt;" as the given user, so it can only end
        /// processes that user may signal; returns true only when kill exits with 0.
        /// </summary>
        public Boolean KillProcessAs(int processId, String user, SecureStringWrapper password)
        {
            // RunAs enables spawn retries and waits for the process to end before it reads the
            // exit code.
            int exitCode = RunAs("kill",
                ConvertibleList.CreateListOfArguments("-9 " + processId),
                user,
                password,
                Path.GetTempPath(),
                new Dictionary<string, string>(),
                null,
                LinuxShellToUse,
                ProfilePathsToSource.ToArray());

            // A non-zero code, for example when the pid does not exist or belongs to another user,
            // gives false rather than an exception.
            return exitCode == 0;
        }

        /// <summary>
        /// Calls "groups command" and checks if user is a member of group
        /// </summary>
        public override bool IsMemberOfGroup(string groupName, string name)
        {
            // by running as the current user this is running as arc scheduler

            var groupsCommand = new CommandLineCommand("groups", name, Environment.CurrentDirectory, true);
            // Runs the groups command synchronously as the current process user, not as the
            // logged-on user.
            groupsCommand.Run();

            // Any stderr line, such as an unknown user, counts as "not a member"; the lines are
            // logged only at DEBUG.
            if (groupsCommand.ReceivedStdErrMessages.Count > 0)
            {
                foreach (string errorMessage in groupsCommand.ReceivedStdErrMessages)
                    LogMessage(LogLevel.DEBUG, errorMessage);
                return false;
            }

            // With no stdout there is nothing to search, so the answer is false.
            if (groupsCommand.ReceivedStdOutMessages.Count == 0)
                return false;

            // groups returns the list of group name the specific user belongs to
            var groupsLine = groupsCommand.ReceivedStdOutMessages[0];
            // Output of the form "alice : alice wheel" is cut after " : " to "alice wheel" before
            // splitting; a line without the separator is searched whole.
            var separatorIndex = groupsLine.IndexOf(" : ", StringComparison.Ordinal);
            if (separatorIndex >= 0)
                groupsLine = groupsLine.Substring(separatorIndex + 3);
            // The match is exact and ordinal on whole tokens: groupName "whe" does not match
            // "wheel", and the check is case-sensitive.
            return groupsLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Contains(groupName);
        }

        /// <summary>
        /// Caches the user's password with the ARC scheduler
        /// </summary>
        public override void PostLogonTasks(string user, string domain, SecureStringWrapper password)
        {
            // Must run after a LogonUser call, because it uses the environment that call stored.
            LogMessage(SystemMessage.Format("Caching password with ARC Scheduler"));

            // The arccredentials script is taken from the ARC script directory and run with "-c".
            var arccmd = Path.Combine(PathHelper.ArcScriptDirectory, "arccredentials");

            // The argument list holds only "-c"; the password goes to the process through its
            // prompt, not as an argument.
            var arccmdargs = new ConvertibleList("-c");

            // checkSpecialPasswordPrompt is true, so a second password prompt from the script is
            // answered too; doRetry is false, so the spawn is tried only once.
            using (var proc = RunAsProcessWrapper(arccmd,
                arccmdargs,
                user,
                password,
                null,
                false,
                _logonEnvironment,
                null,
                checkSpecialPasswordPrompt: true,
                shell: LinuxShellToUse,
                profilesToSource: ProfilePathsToSource.ToArray()))
            {
                // A timeout of 30 000 ms, or a non-zero exit code below, becomes a
                // SecurityException naming the user; the process is disposed by the using block
                // either way.
                if (!proc.Process.WaitForExit(30000))
                {
                    throw new SecurityException(SystemMessage.Format("Failed to cache arc credentials for user {0}. Timeout after 30 seconds.", user));
                }
                if (proc.ExitCode != 0)
                {
                    throw new SecurityException(SystemMessage.Format("Failed to cache arc credentials for user {0}. Exit code {1}.", user, proc.ExitCode));
                }
                // Logged only after the exit code has been checked as 0.
                LogMessage(SystemMessage.Format("ARC Credentials cached."));
            }
        }

        /// <summary>
        /// Wraps the SecureStringWrapper in a RunAsProcessDelegate so LogonUserGeneric does not
        /// depend on the credential type.
        /// </summary>
        public IntPtr LogonUser(String user, SecureStringWrapper credentials, Boolean doRetry, IDictionary<string, string> environment)
        {
            return LogonUserGeneric(user,
                (application, arguments, runAsUser, workingDirectory, retry, env, redirectPaths, checkPrompt, shell, profiles) => RunAsProcessWrapper(application, arguments, runAsUser, credentials, workingDirectory, retry, env, redirectPaths, checkPrompt, shell, profiles), doRetry, environment);
        }

        /// <summary>
        /// Same as the SecureStringWrapper overload, but the PasswordEntry is decrypted inside each
        /// spawn.
        /// </summary>
        public IntPtr LogonUser(String user, PasswordEntry credentials, Boolean doRetry, IDictionary<string, string> environment)
        {
            return LogonUserGeneric(user,
               (application, arguments, runAsUser, workingDirectory, retry, env, redirectPaths, checkPrompt, shell, profiles) => RunAsProcessWrapper(application, arguments, runAsUser, credentials, workingDirectory, retry, env, redirectPaths, checkPrompt, shell, profiles), doRetry, environment);
        }

        /// <summary>
        /// Proves the credentials work by running whoami as the user and checking its exit code and
        /// output; on success it returns IntPtr.Zero, and on failure it throws.
        /// </summary>
        private IntPtr LogonUserGeneric(String user,
            RunAsProcessDelegate processDelegate,
            Boolean doRetry,
            IDictionary<string, string> environment)
        {
            // Stored before the platform check, so even a call that throws right after leaves the
            // new environment in place for PostLogonTasks.
            _logonEnvironment = environment;
            // LinuxLogon is only usable on Unix; on other platforms the call fails before any
            // process is spawned.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                throw new InvalidOperationException("LinuxLogon used when running on Windows");
            }

            int attempt = 0;
            // Becomes true only once attempt 0 has spawned a process; if the very first spawn
            // throws, no retry happens even when doRetry is set.
            var isFirstAttempt = false;

            // With MaxRetries = 2, at most two whoami runs take place.
            while (attempt < MaxRetries)
            {
                var attemptFailed = false;

                try
                {
                    // doRetry false keeps GetRunAsProcessGeneric to one spawn, so this loop alone
                    // controls retries; no profiles or output redirection are used.
                    using (var proc = processDelegate("''whoami", new ConvertibleList(), user, Path.GetTempPath(), false, environment, null, false, LinuxShellToUse, null))
                    {
                        if (attempt == 0)
                        {
                            isFirstAttempt = true;
                        }

                        // A 30 000 ms limit; a hang is reported as a SecurityException with the
                        // host name, and the catch below handles it.
                        if (!proc.Process.WaitForExit(30000))
                        {
                            throw new SecurityException(Message.Format("Failed to authenticate user {0} on {1}. Timeout in 30 seconds.", user, Dns.GetHostName()));
                        }

                        // A non-zero whoami exit code is treated as an authentication failure.
                        if (proc.ExitCode != 0)
                        {
                            throw new SecurityException(Message.Format("Failed to authenticate user {0} on {1}. Exit code not equal to 0.", user, Dns.GetHostName()));
                        }

                        // We check the return value of the password prompt to identify specific conditions.
                        switch (proc.Expect(15000, user, "incorrect password"))
                        {
                            // Index 0 is the user name pattern, so whoami printed the expected
                            // user and the logon counts as verified.
                            case 0:
                                break;
                            // A timeout, "incorrect password" or any other result ends this
                            // attempt with the captured su output in the message.
                            default:
                                // Get the output from the last Expect command (also works when there is timeout).
                                var outputMessage = proc.GetOutputLinesFromLastExpect(true);
                                // The following removes the old prefix of "su:" that used to be printed
                                // by default. This is a condition if the version of 'su' is older that 9.x
                                // and the default wasn't changed to 'quiet mode'.
                                if (outputMessage.StartsWith("su:"))//Remove it
                                {
                                    // Removes only the first three characters, leaving any space
                                    // after "su:" in the message.
                                    outputMessage = outputMessage.Substring(3); //Remove the "su:"
                                }
                                throw new SecurityException(Message.Format("Failed to authenticate user {0} on {1}. {2}", user, Dns.GetHostName(), outputMessage));
                        }
                    }

                }
                catch (Exception e)
                {
                    // Every failure is logged at ERROR before the retry decision is made.
                    LogMessage(LogLevel.ERROR, e.Message);
                    attemptFailed = true;
                    // Trace: attempt 0 spawns, then whoami exits 1, doRetry is true and 0+1 < 2,
                    // so it retries; on attempt 1 a failure meets 1+1 >= 2 and the exception is
                    // rethrown.
                    if (!doRetry || attempt + 1 >= MaxRetries || !isFirstAttempt)
                        throw;
                }

                if (!attemptFailed)
                {
                    // A success leaves the loop at once, so no sleep or retry messages follow it.
                    break; //Exit while loop
                }

                // Reached only after a failure that may be retried, so the loop runs again after
                // the pause.
                attempt++;
                LogMessage(LogLevel.WARN, Message.Format("Failed to logon and authenticate user {0} on {1}, it will retry in {2} seconds ...", user, Dns.GetHostName(), RetrySleepTime));
                // Sleeps RetrySleepTime seconds in one-second steps, 10 × 1000 ms.
                for (int i = 0; i < RetrySleepTime; i++)
                    Thread.Sleep(1000);
                LogMessage(LogLevel.WARN, Message.Format("Retrying logon and authenticate user {0} on {1} ...", user, Dns.GetHostName()));
            }

            // Linux has no logon token here; callers get zero after a successful check.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Lets the logon lambda call the static 11-argument GetRunAsProcess with the
        /// SecureStringWrapper it captured.
        /// </summary>
        private CommandExpectProcess RunAsProcessWrapper(String application, ConvertibleList arguments, String user,
            SecureStringWrapper credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths, Boolean checkSpecialPasswordPrompt, string shell, string[] profilesToSource)
        {
            return GetRunAsProcess(application, arguments, user, credentials, workingDirectory, doRetry, environment,
                stdOutAndErrPaths, checkSpecialPasswordPrompt, shell, profilesToSource);
        }

        /// <summary>
        /// PasswordEntry counterpart; overload resolution picks the static GetRunAsProcess that
        /// decrypts for each spawn.
        /// </summary>
        private CommandExpectProcess RunAsProcessWrapper(String application, ConvertibleList arguments, String user,
            PasswordEntry credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths, Boolean checkSpecialPasswordPrompt, string shell, string[] profilesToSource)
        {
            return GetRunAsProcess(application, arguments, user, credentials, workingDirectory, doRetry, environment,
                stdOutAndErrPaths, checkSpecialPasswordPrompt, shell, profilesToSource);
        }

        /// <summary>
        /// Convenience form: no arguments, working directory or redirection, an empty environment,
        /// no second prompt, and this instance's shell and profiles.
        /// </summary>
        public CommandExpectProcess GetRunAsProcess(String application, String user, SecureStringWrapper credentials, Boolean doRetry)
        {
            return GetRunAsProcess(application, new ConvertibleList(), user, credentials, null, doRetry, new Dictionary<string, string>(), null, false, LinuxShellToUse, ProfilePathsToSource.ToArray());
        }

        /// <summary>
        /// Like the form above, but with caller-supplied arguments.
        /// </summary>
        public CommandExpectProcess GetRunAsProcess(string application, ConvertibleList arguments, String user, SecureStringWrapper credentials, Boolean doRetry)
        {
            return GetRunAsProcess(application, arguments, user, credentials, null, doRetry, new Dictionary<string, string>(), null, checkSpecialPasswordPrompt: false, shell: LinuxShellToUse, profilesToSource: ProfilePathsToSource.ToArray());
        }

        /// <summary>
        /// checkSpecialPasswordPrompt is always false here, and the shell and profiles always come
        /// from this instance, whatever the static overloads would allow.
        /// </summary>
        public CommandExpectProcess GetRunAsProcess(String application, ConvertibleList arguments, String user,
            SecureStringWrapper credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths)
        {
            // The lambda captures the credentials so GetRunAsProcessGeneric can spawn without
            // knowing the credential type.
            var spawnDelegate = new ProcessSpawnDelegate((app, args, startDirectory, runAsUser, checkPrompt, env)
                => CommandExpectSpawnWrapper(app,
                args,
                startDirectory,
                runAsUser,
                checkPrompt, env,
                credentials));

            return GetRunAsProcessGeneric(application, arguments, user, spawnDelegate, workingDirectory, doRetry, environment, stdOutAndErrPaths, checkSpecialPasswordPrompt: false, shell: LinuxShellToUse, profilesToSource: ProfilePathsToSource.ToArray());
        }

        /// <summary>
        /// PasswordEntry counterpart of the overload above, with the same fixed second-prompt
        /// setting, shell and profiles.
        /// </summary>
        public CommandExpectProcess GetRunAsProcess(String application, ConvertibleList arguments, String user,
            PasswordEntry credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths)
        {
            // The PasswordEntry is decrypted only when a spawn runs, once for each attempt.
            var spawnDelegate = new ProcessSpawnDelegate((app, args, startDirectory, runAsUser, checkPrompt, env)
                => CommandExpectSpawnWrapper(app,
                args,
                startDirectory,
                runAsUser,
                checkPrompt, env,
                credentials));

            return GetRunAsProcessGeneric(application, arguments, user, spawnDelegate, workingDirectory, doRetry, environment, stdOutAndErrPaths, checkSpecialPasswordPrompt: false, shell: LinuxShellToUse, profilesToSource: ProfilePathsToSource.ToArray());
        }

        /// <summary>
        /// Full static entry point; every setting, including the shell and profiles, comes from the
        /// caller.
        /// </summary>
        public static CommandExpectProcess GetRunAsProcess(String application, ConvertibleList arguments, String user,
            SecureStringWrapper credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment, Tuple<string, string> stdOutAndErrPaths, Boolean checkSpecialPasswordPrompt, string shell, string[] profilesToSource)
        {
            var spawnDelegate = new ProcessSpawnDelegate((app, args, startDirectory, runAsUser, checkPrompt, env)
                => CommandExpectSpawnWrapper(app,
                args,
                startDirectory,
                runAsUser,
                checkPrompt, env,
                credentials));

            return GetRunAsProcessGeneric(application, arguments, user, spawnDelegate, workingDirectory, doRetry, environment, stdOutAndErrPaths, checkSpecialPasswordPrompt, shell, profilesToSource);
        }

        /// <summary>
        /// PasswordEntry form of the full static entry point.
        /// </summary>
        public static CommandExpectProcess GetRunAsProcess(String application, ConvertibleList arguments, String user,
            PasswordEntry credentials, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment, Tuple<string, string> stdOutAndErrPaths, Boolean checkSpecialPasswordPrompt, string shell, string[] profilesToSource)
        {
            var spawnDelegate = new ProcessSpawnDelegate((app, args, startDirectory, runAsUser, checkPrompt, env)
                => CommandExpectSpawnWrapper(app,
                args,
                startDirectory,
                runAsUser,
                checkPrompt, env,
                credentials));

            return GetRunAsProcessGeneric(application, arguments, user, spawnDelegate, workingDirectory, doRetry, environment, stdOutAndErrPaths, checkSpecialPasswordPrompt, shell, profilesToSource);
        }

        /// <summary>
        /// The decrypted password lives only for this spawn: the using block disposes it after
        /// SpawnAndEnterPasswordWhenRequired returns, and by then the prompt has already been
        /// answered.
        /// </summary>
        private static CommandExpectProcess CommandExpectSpawnWrapper(String application, String arguments,
            String processStartDirectory, String user, Boolean checkSpecialPasswordPrompt, IDictionary<string, string> environment, PasswordEntry credentials)
        {
            using (var secureStringPassword = EncryptionUtilities.GetPassword(credentials.GetUserNameForThisPlatform(), credentials.GetEncryptedPasswordForThisPlatform(), EncryptionUtilities.CanUseUserLevelEncryption))
            {
                return SpawnAndEnterPasswordWhenRequired(user, secureStringPassword, processStartDirectory, application, arguments, environment, checkSpecialPasswordPrompt);
            }
        }

        private static CommandExpectProcess CommandExpectSpawnWrapper(String application, String arguments,
            String processStartDirectory, String user, Boolean checkSpecialPasswordPrompt, IDictionary<string, string> environment, SecureStringWrapper credentials)
        {
            // The caller keeps ownership of the SecureStringWrapper; it is not disposed here.
            return SpawnAndEnterPasswordWhenRequired(user, credentials, processStartDirectory, application, arguments, environment, checkSpecialPasswordPrompt);
        }

        /// <summary>
        /// Builds the full command line once, wraps it for su or sudo, then spawns it up to
        /// MaxRetries times; it returns the first process that spawned, or rethrows the last error.
        /// </summary>
        private static CommandExpectProcess GetRunAsProcessGeneric(String application, ConvertibleList arguments, String user,
            ProcessSpawnDelegate spawnDelegate, String workingDirectory, Boolean doRetry, IDictionary<string, string> environment, Tuple<string, string> stdOutAndErrPaths, Boolean checkSpecialPasswordPrompt, string shell, string[] profilesToSource)
        {
            // The working directory, environment, redirection and profiles become part of the
            // shell command text, not settings on the spawned process.
            String fullCommand = GetCommandWithRedirectionAndEnvironment(application, arguments, workingDirectory, environment, stdOutAndErrPaths, shell, profilesToSource);
            string parsedApplication;
            string parsefullCommand;
            // environment is used here only to find the Python executable when pty spawning is
            // enabled.
            ConvertCommandLineToRunAsAnotherUser(user, shell, fullCommand, environment, out parsedApplication, out parsefullCommand);

            CommandExpectProcess proc = null;
            for (int attempt = 0; attempt < MaxRetries; attempt++)
            {
                var attemptFailed = false;
                try
                {
                    // Writes the whole su or sudo command line to standard output on every
                    // attempt.
                    System.Console.WriteLine("Running Command: {0} {1}", parsedApplication, parsefullCommand);
                    // The start directory is always the temp path and the environment is empty,
                    // because the requested directory and variables are already in the command
                    // text.
                    proc = spawnDelegate(parsedApplication, parsefullCommand, Path.GetTempPath(), user, checkSpecialPasswordPrompt, new Dictionary<string, string>());
                }
                catch (Exception e)
                {
                    proc?.Dispose();
                    attemptFailed = true;
                    // Without doRetry, the first failure is rethrown; with it, the failure on
                    // attempt 1 (MaxRetries - 1) is rethrown after being logged with a full stack
                    // trace.
                    if (!doRetry || attempt == MaxRetries - 1)
                    {
                        LogService.Error(Message.Format("Failed to run command: {0} with error {1}.", user, e.ToFullStackTrace()));
                        throw;
                    }
                }

                if (!attemptFailed)
                {
                    break; //Exit while loop
                }

                LogService.Warn(Message.Format("Failed to run command {0}. It will retry again time in {1} seconds ...", user, RetrySleepTime));
                // A single 10-second sleep, 10 × 1000 ms.
                Thread.Sleep(RetrySleepTime * 1000);
                LogService.Warn(Message.Format("Retrying to run command {0}...", user));
            }
            // Non-null on every normal return, because a failed spawn either retries or throws.
            return proc;
        }

        /// <summary>
        /// Spawns the command and answers the first password prompt; when
        /// checkMultiplePasswordPrompts is true, it answers a second prompt too. Any failure is
        /// logged and rethrown as a SecurityException that wraps the original error.
        /// </summary>
        private static CommandExpectProcess SpawnAndEnterPasswordWhenRequired(String user, SecureStringWrapper password,
            String processStartDirectory, String application, string arguments, IDictionary<string, string> environment, Boolean checkMultiplePasswordPrompts)
        {
            try
            {

                CommandExpectProcess processWrapper = CommandExpectProcess.Spawn(application, arguments,
                                                                                 processStartDirectory, environment);
                // A null result is turned into a SecurityException, which the catch below then
                // wraps again.
                if (processWrapper == null)
                {
                    throw new SecurityException("Failed to spawn CommandExpectProcess");
                }

                // The first prompt must match before the process is handed back; if no prompt
                // comes, the helper throws.
                CheckForExpectedPasswordPromptAndPushPassword(user, password, processWrapper, DefaultExpectedPasswordRegex);

                if (checkMultiplePasswordPrompts)
                {
                    // The second prompt also accepts lowercase "password".
                    CheckForExpectedPasswordPromptAndPushPassword(user, password, processWrapper, "(Password)|(パスワード)|(Passwort)|(Mot de passe)|(Contraseña)|(password)");
                }


                return processWrapper;
            }
            catch (Exception ex)
            {
                // Logged in full before wrapping, because the rethrown SecurityException carries
                // only a generic message.
                LogService.Error(ex.ToFullStackTrace());
                throw new SecurityException("Failed to spawn CommandExpectProcess", ex);
            }
        }

        /// <summary>
        /// Waits for a password prompt or a "user ... does not exist" message, then types the
        /// password only on a prompt match.
        /// </summary>
        private static void CheckForExpectedPasswordPromptAndPushPassword(String user, SecureStringWrapper password, CommandExpectProcess proc, string regexPasswordPrompt)
        {
            // Checked first, so a null process never reaches Expect.
            if (proc == null)
            {
                LogService.Info("Proc was null.");
                throw new SecurityException("Failed to spawn CommandExpectProcess");
            }

            //Match this string	"Password:" and ignore errors, you'll match this string on almost all Linux distributions
            var passwordPrompt = regexPasswordPrompt;
            // Example: a configured value "Kennwort" makes the pattern "(Password)|...|Kennwort".
            if (!string.IsNullOrWhiteSpace(AdditionalPasswordPrompt))
            {
                passwordPrompt = passwordPrompt + "|" + AdditionalPasswordPrompt;
            }

            // Index 0 is the prompt alternation and index 1 is the unknown-user message; -1 is
            // handled below as a failure.
            int expectValue = proc.Expect(passwordPrompt, "user \\b\\w*\\b does not exist");

            //when password is invalid either process is done or it returns the wrong value
            if (proc == null || proc.IsCommandDone())
            {
                // If su has already exited, nothing is left to type the password into.
                throw new SecurityException("Process ended while trying to login.");
            }

            switch (expectValue)
            {
                // The password is written to the process only on a real prompt match.
                case 0:
                    password.EnterPasswordAtPrompt(proc);
                    break;
                // An unknown user and a -1 result both give the same "make sure user is valid"
                // error; other return values fall through without typing anything.
                case 1:
                case -1:
                    throw new SecurityException($"Failed to logon user {user}. Please make sure user is valid.");
            }
        }

        /// <summary>
        /// Any application path containing ".sh" is run through /bin/sh; a path with a space or "$"
        /// is wrapped in escaped double quotes, and the arguments are quoted with
        /// EscapeDollarAndSingleQuote.
        /// </summary>
        private static string CompactToLinuxCommandWithShellIfNecessary(string application, ConvertibleList arguments)
        {
            // Both log lines print the inputs with each argument shown as <arg>.
            LogService.Info("Before ConvertToLinuxCommand: {0} {1}", application, arguments.ToString("<{0}>"));


            // The ".sh" test matches anywhere in the path, so "/opt/a.sh.d/tool" also gets
            // "/bin/sh " in front.
            var shellCommand = application.Contains(".sh") ? "/bin/sh " : String.Empty;
            if (application.Any(x => SupportedSpecialCharactersThatRequireQuoting.Contains(x)))
            {
                //Quotes must be escaped
                shellCommand += EscapeCharacters(7) + "\"" + application + EscapeCharacters(7) + "\"" + " ";
            }
            else
            {
                // A plain path is used unquoted and followed by one space before the arguments.
                shellCommand += application + " ";
            }

            // Arguments containing a space or "$" are wrapped in seven backslashes and a quote;
            // "$" and "'" inside them are escaped by EscapeDollarAndSingleQuote.
            shellCommand += arguments.GetQuotedStringForArgumentsWithSpecialCharacters(SupportedSpecialCharactersThatRequireQuoting, EscapeCharacters(7) + "\"", EscapeDollarAndSingleQuote);

            LogService.Info("After ConvertToLinuxCommand: {0} {1}", application, arguments.ToString("<{0}>"));
            return shellCommand;
        }

        /// <summary>
        /// Chooses the launcher and its argument string: root uses sudo -u user su user, other
        /// users use su - user, both with -s shell -c 'command'. When UsePtySpawnForLinuxLogin is
        /// set, the same argv is run under Python's pty.spawn so su gets a terminal.
        /// </summary>
        private static void ConvertCommandLineToRunAsAnotherUser(String user, string shell, string finalCommandLineCommand, IDictionary<string, string> environment, out string application, out string arguments, bool preserveEnvironment=false)
        {
            // User names never contain quotes or backslashes; removing them keeps the name inside its quoting
            user = user?.Replace("'", string.Empty).Replace("\\", string.Empty);

            // Root goes through sudo -u first, so su is started by the target user.
            if (IdentityHelper.IsCurrentIdentityRootAccount)
            {
                if (UsePtySpawnForLinuxLogin)
                {
                    // The Python interpreter is taken from the given environment.
                    application = EnvironmentVariableUtilities.GetRsmPythonExeFromEnvironment(environment);
                    // Each '\'' ends the single-quoted Python code, adds a literal quote and
                    // reopens it, so every argv item becomes a quoted Python string.
                    arguments = $@"-c 'import pty; pty.spawn (['\''sudo'\'','\''-u'\'','\''{user}'\'','\''su'\'','\''{user}'\'','\''-s'\'','\''{shell}'\'','\''-c'\'','\''{finalCommandLineCommand}'\''])'";
                    return;
                }

                // Without pty spawning, sudo is run directly and su receives the command in single
                // quotes.
                application = "sudo";
                arguments = SystemMessage.Format("-u '{0}' su '{0}' -s '{1}' -c '{2}'", user, shell, finalCommandLineCommand);
            }
            else
            {
                if (UsePtySpawnForLinuxLogin)
                {
                    application = EnvironmentVariableUtilities.GetRsmPythonExeFromEnvironment(environment);
                    // Non-root form; it uses su - for a login shell of the target user.
                    arguments = $@"-c 'import pty; pty.spawn(['\''su'\'','\''-'\'','\''{user}'\'','\''-s'\'','\''{shell}'\'','\''-c'\'','\''{finalCommandLineCommand}'\''])'";
                    return;
                }

                application = "su";
                // Same argv as the pty form above, passed as a plain argument string.
                arguments = SystemMessage.Format("- '{0}' -s '{1}' -c '{2}'", user, shell, finalCommandLineCommand);
            }
        }

        /// <summary>
        /// Builds a run of count backslashes: 0 gives an empty string and 3 gives "\\\".
        /// </summary>
        private static string EscapeCharacters(int count)
        {
            var backslashes = string.Empty;
            for (int i = 0; i < count; i++)
            {
                backslashes += "\\";
            }

            return backslashes;
        }

        /// <summary>
        /// Turns each non-blank profile path into "source &lt;path&gt;; " with the path quoted like
        /// a command argument. Null, empty or all-blank input gives an empty string.
        /// </summary>
        internal static string RunEnvProfile(string[] envProfilePaths)
        {
            var sourceCommands = string.Empty;
            if (envProfilePaths == null || envProfilePaths.Length == 0)
                return sourceCommands;
            // check if paths are available and are not just empty spaces
            foreach (var envProfilePath in envProfilePaths)
            {
                // Entries that are whitespace only are skipped, so ["/a", " ", "/b"] yields two
                // source commands.
                if (!String.IsNullOrWhiteSpace(envProfilePath))
                {
                    sourceCommands += "source ";
                    // Uses the semicolon-escaping variant, so a ";" in a path cannot end the
                    // source command early.
                    var result = new ConvertibleList(envProfilePath).GetQuotedStringForArgumentsWithSpecialCharacters(SupportedSpecialCharactersThatRequireQuoting, EscapeCharacters(7) + "\"", EscapeDollarAndSingleQuoteAndSemiColon);
                    sourceCommands += result + "; ";
                }
            }
            return sourceCommands;
        }

        /// <summary>
        /// Builds one assignment per pair in the given shell's syntax, each ending in "; ". An
        /// empty dictionary gives an empty string.
        /// </summary>
        internal static string GenerateEnvironmentString(IDictionary<string, string> environment, string shell)
        {
            // A substring test, so "/bin/tcsh" also counts as csh and gets setenv.
            bool shellIsCSH = shell.Contains("csh");
            var environmentString = string.Empty;
            foreach (KeyValuePair<string, string> pair in environment)
            {
                environmentString += shellIsCSH ? "setenv " : "export ";
                var key = pair.Key;
                var value = pair.Value;
                // Keys and values both go through the semicolon-escaping quoting, so a ";" in a
                // value stays inside that value.
                key = new ConvertibleList(key).GetQuotedStringForArgumentsWithSpecialCharacters(SupportedSpecialCharactersThatRequireQuoting, EscapeCharacters(7) + "\"", EscapeDollarAndSingleQuoteAndSemiColon);
                value = new ConvertibleList(value).GetQuotedStringForArgumentsWithSpecialCharacters(SupportedSpecialCharactersThatRequireQuoting, EscapeCharacters(7) + "\"", EscapeDollarAndSingleQuoteAndSemiColon);
                // csh gives "setenv KEY VALUE", and other shells give "export KEY=VALUE".
                environmentString += shellIsCSH ? key + " " + value : key + "=" + value;
                environmentString += "; ";
            }

            return environmentString;
        }

        /// <summary>
        /// Inside double quotes, each "$" closes the quote, adds thirteen backslashes and "$", then
        /// reopens the quote; outside them it just gets thirteen backslashes. Each "'" gets seven
        /// backslashes.
        /// </summary>
        private static string EscapeDollarAndSingleQuote(string value, bool insideDoubleQuotes)
        {
            var escaped = insideDoubleQuotes ? value.Replace("$", EscapeCharacters(7) + "\"" + EscapeCharacters(13) + "$" + EscapeCharacters(7) + "\"") :
                                               value.Replace("$", EscapeCharacters(13) + "$");

            return escaped.Replace("'", EscapeCharacters(7) + "'");
        }

        /// <summary>
        /// Same as EscapeDollarAndSingleQuote, except that each ";" also gets seven backslashes; it
        /// is used for profile paths and environment entries.
        /// </summary>
        private static string EscapeDollarAndSingleQuoteAndSemiColon(string value, bool insideDoubleQuotes)
        {
            var escaped = insideDoubleQuotes ? value.Replace("$", EscapeCharacters(7) + "\"" + EscapeCharacters(13) + "$" + EscapeCharacters(7) + "\"") :
                                               value.Replace("$", EscapeCharacters(13) + "$");

            return escaped.Replace("'", EscapeCharacters(7) + "'").Replace(";", EscapeCharacters(7) + ";");
            // for some reason, environment value with a different number of slashes breaks linux
        }

        /// <summary>
        /// Runs a command as user with spawn retries enabled, waits for it to finish and returns
        /// its exit code; the directory passed to the spawn is the WorkingDirectory property.
        /// </summary>
        internal Int32 RunAs(
            String cmd,
            ConvertibleList arguments,
            String user,
            SecureStringWrapper credentials,
            String workingDirectory,
            IDictionary<string, string> environment,
            Tuple<string, string> stdOutAndErrPaths, string shell, string[] profilesToSource)
        {
            // The using block disposes the process after its exit code is read.
            using (
                var proc = GetRunAsProcess(cmd, arguments, user, credentials, WorkingDirectory, true, environment,
                    stdOutAndErrPaths, checkSpecialPasswordPrompt: false, shell: shell, profilesToSource: profilesToSource))
            {
                // Zero waits without a time limit (see ManagedProcess.WaitForExit), so the exit
                // code below is read after the process has ended.
                proc.Process.WaitForExit(0);
                // A non-zero code is returned to the caller, not thrown; KillProcessAs turns it
                // into false.
                return proc.ExitCode;
            }
        }
    }
}
