/*
 * Submits jobs to a Windows HPC scheduler from the command line, or caches the current user's
 * password on the local scheduler. ProcessArgs must run first, because it sets the static flags
 * that Main then reads to choose a path. Main then picks one of three paths: help, credential
 * caching, or positional arguments that lead to a one-task test job or a job loaded from XML. Exit
 * code 0 means success, 1 means argument parsing threw, and 2 means a scheduler or file call
 * failed.
 */
namespace HpcUtilities
{
    using Microsoft.Hpc.Scheduler;
    using System;
    using System.Security.Principal;
    using System.Xml;

    internal class Program
    {
        /// <summary>
        /// Set by ProcessArgs and read once by Main.
        /// </summary>
        private static bool showUsage;
        private static bool runTest;
        private static bool setcreds;

        private static int Main(string[] args)
        {
            try
            {
                ProcessArgs(args);
            }
            catch (Exception ex)
            {
                PrintException("Exception: ", ex);
                PrintUsage();
                return 1;
            }

            // Help is checked before setcreds, so "-h setcreds" prints usage and caches nothing.
            if (showUsage)
            {
                PrintUsage();
                return 0;
            }

            if (setcreds)
            {
                return SetCredentials();
            }

            // With no flags, arguments are positional. One argument is the head node, used with
            // the current Windows account. Two add an explicit user. Three or more add a job file,
            // and any further arguments are ignored.
            if (args.Length == 1)
            {
                var user = WindowsIdentity.GetCurrent().Name;
                return RunTest(args[0], user);
            }
            else if (args.Length == 2)
            {
                var user = args[1];
                return RunTest(args[0], user);
            }
            else
            {
                var user = args[1];
                var file = args[2];
                return SubmitJob(args[0], user, file);
            }
        }

        private static int SetCredentials()
        {
            try
            {
                IScheduler scheduler = new Scheduler();
                // Always targets the local scheduler, whatever arguments were given.
                scheduler.Connect("localhost");
                var user = WindowsIdentity.GetCurrent().Name;
                Console.Write("Enter password for {0}: ", user);
                var password = Console.ReadLine();
                scheduler.SetCachedCredentials(user, password);
            }
            catch (Exception ex)
            {
                PrintException("Exception: ", ex);
                return 2;
            }

            Console.WriteLine("Successfully cached credentials");
            return 0;

        }

        private static int RunTest(string machine, string user)
        {
            try
            {
                IScheduler scheduler = new Scheduler();
                scheduler.Connect(machine);

                ISchedulerJob job = scheduler.CreateJob();
                ISchedulerTask task = job.CreateTask();
                job.AddTask(task);
                job.Name = "Test from hpcutils.exe";
                task.CommandLine = "cmd.exe /c echo hello";
                // The password argument is null.
                scheduler.SubmitJob(job, user, null);

                // The bare job id goes on its own line before the readable summary line.
                Console.WriteLine(job.Id);
                Console.WriteLine("Submitted Job " + job.Id + " for user " + user);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
        }

        private static int SubmitJob(string machine, string user, string file)
        {
            try
            {
                IScheduler scheduler = new Scheduler();
                scheduler.Connect(machine);

                ISchedulerJob job = scheduler.CreateJob();
                // A null resolver stops the reader from resolving external DTDs or entities named
                // in the file.
                XmlReader xml = new XmlTextReader(file) { XmlResolver = null };
                // Fills the newly created, empty job from the XML before it is submitted.
                job.RestoreFromXml(xml);
                scheduler.SubmitJob(job, user, null);

                Console.WriteLine(job.Id);
                Console.WriteLine("Submitted Job " + job.Id + " for user " + user);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 2;
            }
        }

        private static void ProcessArgs(string[] args)
        {
            if (args.Length == 0)
            {
                showUsage = true;
                return;
            }

            // Help flags can appear anywhere. Finding "setcreds" stops the scan, so in "setcreds
            // -h" the later "-h" is never seen.
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i].Equals("-?") || args[i].Equals("-h"))
                {
                    showUsage = true;
                    continue;
                }

                if (args[i].Equals("setcreds"))
                {
                    setcreds = true;
                    return;
                }
            }
        }

        private static void PrintException(string message, Exception ex)
        {
            Console.WriteLine(message);
            Console.WriteLine(ex.Message);
        }

        /// <summary>
        /// The return value is always 0, and callers ignore it.
        /// </summary>
        private static int PrintUsage()
        {
            Console.WriteLine("Usage: hpcutils setcreds");
            Console.WriteLine("    *** Prompts for credentials.");
            Console.WriteLine("Usage: hpcutils headnode [user] [jobfile.xml]");
            Console.WriteLine("    *** No job file runs cluster test.");

            return 0;
        }
    }
}
