/*
 * Runs the hpcutils program in-process by invoking its non-public static Main through reflection
 * with console output captured. The tests then check its exit code, its printed lines and the job
 * it adds to Scheduler.Jobs. The arguments are scheduler host, user name and a job XML file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Hpc.Scheduler;
using Xunit;

namespace Melmedex.Rsm.Tests
{
    public class HpcUtilitiesTests
    {
        private static int RunHpcUtils(out string output, params string[] args)
        {
            // Main is found with a NonPublic lookup, and its int return is the exit code.
            MethodInfo main = Assembly.Load("hpcutils").GetType("HpcUtilities.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(old);
                // Set in finally so output is assigned on every way out, including when Main
                // throws.
                output = writer.ToString();
            }
        }

        [Fact]
        public void SubmitsJobFromJobFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Job Name=\"Solve run\"><Tasks><Task CommandLine=\"solver.exe -i model.dat\" /></Tasks></Job>");
            try
            {
                Assert.Equal(0, RunHpcUtils(out string output, "localhost", "alice", file));
                // The newest job in the scheduler's list is taken as the one just submitted.
                var job = (SchedulerJob)Scheduler.Jobs.Last();
                string[] lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // The first line is the bare job id and the second the confirmation naming the
                // user.
                Assert.Equal(job.Id.ToString(), lines[0]);
                Assert.Equal("Submitted Job " + job.Id + " for user alice", lines[1]);
                Assert.Equal("Solve run", job.Name);
                Assert.Equal("alice", job.UserName);
                Assert.Equal("solver.exe -i model.dat", job.Tasks.Single().CommandLine);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MissingJobFileExitsWithTwo()
        {
            // A missing job file gives exit code 2 and output naming the file.
            Assert.Equal(2, RunHpcUtils(out string output, "localhost", "alice", "/nonexistent/job.xml"));
            Assert.Contains("job.xml", output);
        }
    }
}
