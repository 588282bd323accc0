/*
 * Runs the netsh "http urlacl" commands to list, add or delete URL reservations for one service
 * path on a port. The operation comes from Args[1] and the options from the arguments after it.
 * ProcessOperationArgs sets the flags and fields that ExecuteOperation and MakeNetShArgs read, so
 * it has to run first. ExecuteNetSh starts netsh with redirected streams and passes the process to
 * a callback that echoes or filters its output. It then waits for netsh to exit and returns
 * netsh's exit code as the result.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using Melmedex.Rsm.Utilities;


namespace Melmedex.Rsm.RsmConsole
{
    /// <summary>
    /// Shows, adds and deletes http/https url reservations on specific ports for clients other than administrators
    /// </summary>
    class XmlRpcConfiguration : AbstractConsoleOperation
    {
        /// <summary>
        /// Default path segment of the reserved URL, replaced by -service.
        /// </summary>
        private const string UserProxyServiceName = "UserProxy";

        private bool _showConfig;
        private bool _delConfig;
        private bool _addConfig;
        private bool _showPortsOnly;
        private string _service;
        private int _port;
        private string _user;
        private bool _https;
        private bool _verbose;

        public XmlRpcConfiguration(string[] args) : base(args)
        {
            _service = UserProxyServiceName;
            // The default user is the name of the World SID as translated on this machine, so the
            // account name matches the system language instead of a fixed English "Everyone".
            var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var everyone = (NTAccount)sid.Translate(typeof(NTAccount));
            _user = everyone.Value;
        }

        protected override void PrintOperationUsage()
        {
            Console.WriteLine();
            Console.WriteLine("Show configured ports");
            Console.WriteLine("    xmlrpc show [-service serviceName] [-portsOnly] [-v]");
            Console.WriteLine("        -service: Specify service name.  Default is '{0}'", UserProxyServiceName);
            Console.WriteLine("        -portsOnly: list only port numbers for easy parsing");
            Console.WriteLine("        -v: verbose output");
            
            Console.WriteLine();
            Console.WriteLine("Add configured port");
            Console.WriteLine("    xmlrpc add [-service serviceName] -port port_number [-user username] [-https]");
            Console.WriteLine("        -service: Specify service name.  Default is '{0}'", UserProxyServiceName);
            Console.WriteLine("        -port: port to add");
            Console.WriteLine("        -user: user name.  Default is Everyone account (localized)");
            Console.WriteLine("        -https: add or delete for secure http");
            
            Console.WriteLine();
            Console.WriteLine("Delete configured port");
            Console.WriteLine("    xmlrpc del [-service serviceName] -port port_number [-https]");
            Console.WriteLine("        -service: Specify service name.  Default is '{0}'", UserProxyServiceName);
            Console.WriteLine("        -port: port to delete");
            Console.WriteLine("        -https: add or delete for secure http");

            Console.WriteLine();
        }

        protected override void ProcessOperationArgs()
        {
            // The match is exact and case-sensitive. If Args[1] is none of the three words, every
            // flag stays false and ExecuteOperation throws.
            _addConfig = Args[1].Equals("add");
            _delConfig = Args[1].Equals("del");
            _showConfig = Args[1].Equals("show");

            // Each option that takes a value advances i past that value. An option given last with
            // no value therefore makes Args[++i] throw an index exception.
            for (var i = 2; i < Args.Length; i++)
            {
                if (Args[i].Equals("-service"))
                {
                    _service = Args[++i];
                }

                if (Args[i].Equals("-port"))
                {
                    // int.Parse throws a FormatException on a non-numeric value.
                    _port = int.Parse(Args[++i]);
                }

                if (Args[i].Equals("-portsOnly"))
                {
                    _showPortsOnly = true;
                }

                if (Args[i].Equals("-user"))
                {
                    _user = Args[++i];
                }

                if (Args[i].Equals("-https"))
                {
                    _https = true;
                }

                if (Args[i].Equals("-v"))
                {
                    _verbose = true;
                }
            }
            
            if (_addConfig || _delConfig)
            {
                // Zero is the field default, so it means -port never appeared, and an explicit
                // "-port 0" is rejected the same way.
                if (_port == 0)
                {
                    // Undefined port
                    throw new ArgumentException("Port number not provided");
                }
            }

            // Only add sends a user. The default is never empty, so this fails only when an empty
            // string is passed to -user.
            if (_addConfig && string.IsNullOrEmpty(_user))
            {
                throw new ArgumentException("User name not provided");
            }
        }

        protected override int ExecuteOperation()
        {
            if (_showConfig)
            {
                // netsh lists every reservation, and OutputShow keeps only the ones for this
                // service.
                return ExecuteNetSh("http show urlacl", OutputShow);
            }

            if (_addConfig || _delConfig)
            {
                return ExecuteNetSh(MakeNetShArgs(), EchoOutput);
            }

            throw new ArgumentException("Invalid operation");
        }

        private string MakeNetShArgs()
        {
            
            string url = string.Format(CultureInfo.InvariantCulture, "{0}://+:{1}/{2}", (_https ? "https" : "http"), _port, _service);
            string args = string.Format(CultureInfo.InvariantCulture, "http {0} urlacl url={1}",
                (_addConfig ? "add" : "del"), QuoteArgument(url));
            if (_addConfig)
            {
                args = string.Format(CultureInfo.InvariantCulture, "{0} user={1}", args, QuoteArgument(_user));
            }
            return args;
        }

        private static string QuoteArgument(string value)
        {
            // Embedded quotes are removed, not escaped, so a value cannot close its own quoted
            // argument; null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private static void EchoOutput(Process proc, bool verbose)
        {
            // Standard output is read to its end before standard error, and blank output lines are
            // dropped.
            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                if (!string.IsNullOrEmpty(line))
                    Console.WriteLine(line);
            }
            while (!proc.StandardError.EndOfStream)
            {
                Console.WriteLine(proc.StandardError.ReadLine());
            }
        }

        private void OutputShow(Process proc, bool verbose)
        {
            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                if (string.IsNullOrEmpty(line)) continue;
                // The test is a case-sensitive substring match, so any line containing the service
                // name is kept, including URLs whose path only contains it.
                if (!line.Contains(_service)) continue;


                Console.WriteLine(_showPortsOnly ? ParsePort(line) : line);
                if (_showPortsOnly) continue;
                
                // The four lines printed below skip the service filter, so they are never tested
                // as matches themselves.
                if (verbose)
                {
                    // print extra user info, such as listen permissions, port sharing, and security descriptor
                    Console.WriteLine(proc.StandardOutput.ReadLine());
                    Console.WriteLine(proc.StandardOutput.ReadLine());
                    Console.WriteLine(proc.StandardOutput.ReadLine());
                    Console.WriteLine(proc.StandardOutput.ReadLine());
                    Console.WriteLine();
                }
            }
            while (!proc.StandardError.EndOfStream)
            {
                Console.WriteLine(proc.StandardError.ReadLine());
            }
        }

        private string ParsePort(string line)
        {
            // Extract url
            line = line.Substring(line.IndexOf("http", StringComparison.InvariantCultureIgnoreCase));
            
            // The wildcard host is replaced with a plain host name before parsing, so the example
            // above yields port "8080".
            Uri uri = new Uri(line.Replace("+","localhost"));
            return uri.Port.ToString(CultureInfo.InvariantCulture);
        }

        private int ExecuteNetSh(string args, Action<Process, bool> stdoutEchoCallback)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            
            // With -portsOnly, the command and exit-code banners are not printed, so the output
            // holds only port numbers.
            if (!_showPortsOnly)
            {
                Console.WriteLine("Running command: netsh {0} ", args);
            }
            using (Process proc = Process.Start(startInfo))
            {
                // Process.Start can return null, and this is turned into an explicit failure.
                if (proc == null)
                    throw new InvalidOperationException("netsh did not start");

                // The callback reads both streams to their end before WaitForExit, so all of
                // netsh's output is consumed before the wait.
                stdoutEchoCallback(proc, _verbose);

                proc.WaitForExit();
                int exitcode = proc.ExitCode;
                if (!_showPortsOnly)
                {
                    Console.WriteLine("netsh exit code: {0} ", exitcode);
                }
                // netsh's exit code becomes the operation's return value.
                return exitcode;
            }
        }
    }
}
