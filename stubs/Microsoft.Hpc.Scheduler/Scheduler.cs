// PLAIN stand-in for Microsoft.Hpc.Scheduler, the client library of a Windows HPC cluster scheduler
// (a server that commands other machines). It lets hpcutils run: only the members hpcutils calls,
// no network; Connect just accepts the head node name, and submitted jobs, their tasks and cached
// credentials are kept in memory within this process. Nothing is ever run on any machine.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.Hpc.Scheduler
{
    public interface ISchedulerTask
    {
        string CommandLine { get; set; }
    }

    public interface ISchedulerJob
    {
        int Id { get; }
        string Name { get; set; }
        ISchedulerTask CreateTask();
        void AddTask(ISchedulerTask task);
        void RestoreFromXml(XmlReader reader);
    }

    public interface IScheduler
    {
        void Connect(string cluster);
        void SetCachedCredentials(string userName, string password);
        ISchedulerJob CreateJob();
        void SubmitJob(ISchedulerJob job, string username, string password);
    }

    public class Scheduler : IScheduler
    {
        private static readonly List<ISchedulerJob> jobs = new List<ISchedulerJob>();
        private static readonly Dictionary<string, string> credentials = new Dictionary<string, string>();
        private string cluster;

        /// <summary>The jobs submitted in this process.</summary>
        public static IList<ISchedulerJob> Jobs { get { return jobs; } }

        public void Connect(string cluster)
        {
            this.cluster = cluster;
        }

        public void SetCachedCredentials(string userName, string password)
        {
            credentials[userName] = password;
        }

        public ISchedulerJob CreateJob()
        {
            return new SchedulerJob();
        }

        public void SubmitJob(ISchedulerJob job, string username, string password)
        {
            var submitted = (SchedulerJob)job;
            submitted.Id = jobs.Count + 1;
            submitted.UserName = username;
            jobs.Add(submitted);
        }
    }

    public class SchedulerJob : ISchedulerJob
    {
        private readonly List<ISchedulerTask> tasks = new List<ISchedulerTask>();

        public int Id { get; internal set; }
        public string Name { get; set; }
        public string UserName { get; internal set; }
        public IList<ISchedulerTask> Tasks { get { return tasks; } }

        public ISchedulerTask CreateTask()
        {
            return new SchedulerTask();
        }

        public void AddTask(ISchedulerTask task)
        {
            tasks.Add(task);
        }

        /// <summary>Reads a job file: the Name of its Job element and the CommandLine of each Task.</summary>
        public void RestoreFromXml(XmlReader reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (reader.LocalName == "Job")
                {
                    Name = reader.GetAttribute("Name");
                }
                else if (reader.LocalName == "Task")
                {
                    AddTask(new SchedulerTask { CommandLine = reader.GetAttribute("CommandLine") });
                }
            }
        }
    }

    public class SchedulerTask : ISchedulerTask
    {
        public string CommandLine { get; set; }
    }
}
