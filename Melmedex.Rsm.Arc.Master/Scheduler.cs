using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Arc.Core;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;

namespace Melmedex.Rsm.Arc.Master
{
    /// <summary>
    /// A Class to run the scheduling process.
    /// </summary>
    public static class Scheduler
    {
        //Queued Message
        private static string queuedMessage = "Queued: Insufficient resources";
        /// <summary>
        /// A single run of the scheduling process
        /// </summary>
        /// <param name="jobDatabase">Database Interactor for Job database</param>
        /// <param name="loadDatabase">Database Interactor for Cluster Load database</param>
        /// <param name="queueDatabase">Database Interactor for Queue database</param>
        internal static void RunSchedulerIteration(IJobDatabaseInteractor jobDatabase, ILoadDatabaseInteractor loadDatabase, IQueueDatabaseInteractor queueDatabase)
        {
            IEnumerable<IJobEntry> pendingJobs = jobDatabase.GetJobsInState(JobStatus.Queued).Select(x => x.InternalObject);

            List<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<QueueEntry>> queueList = queueDatabase.GetActiveQueues().ToList();

            //Sort By Priority
            queueList.Sort((x, y) => x.Data.Priority.CompareTo(y.Data.Priority));
            // A negative AllowedMaxNumberOfJobs means the queue has no limit. Otherwise the queue
            // stays in the list only while its jobs in Submitted, Submitting, ResourcesHeld or
            // Running state are fewer than the limit. For example, a limit of 3 with 3 such jobs
            // skips the queue, and a limit of 0 always skips it.
            queueList = queueList.Where(x => (x.Data.AllowedMaxNumberOfJobs >= 0 ? ((x.Data.AllowedMaxNumberOfJobs > jobDatabase.GetJobsInState(new List<JobStatus> { JobStatus.Submitted, JobStatus.Submitting, JobStatus.ResourcesHeld, JobStatus.Running }).Count(y => y.InternalObject.Queue == x.Key))) : true)).ToList();



            foreach (Melmedex.Rsm.Utilities.Credentials.DataEntityPair<QueueEntry> queuePair in queueList)
            {
                // At most one job per queue is considered in each pass, namely the first queued
                // job whose Queue matches this queue's key.
                IJobEntry job = pendingJobs.FirstOrDefault(x => x.Queue == queuePair.Key);
                IList<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>> jobList;
                if ((job != null) && (CheckIfJobCanBeSubmitted(job, queuePair.Data, loadDatabase, out jobList)))
                {
                    SetJobToBeSubmitted(job, jobList);
                    if (!PreReserveJobResources(job, loadDatabase))
                    {
                        LogService.Warn("Job resources for {0} can NOT be reserved.", job.JobNumber);
                        // The job's status, assigned resources and ARC_NODES entry are rolled back
                        // so it can be tried again in a later pass.
                        UnSetJobToBeSubmitted(job);
                    }
                    // The insufficient-resources message is cleared even when the reservation
                    // failed and the job went back to Queued.
                    if (job.ErrorMessage == queuedMessage) job.ErrorMessage = "";
                    // Both databases are saved after each queue, so each placed job's status and
                    // reserved load are kept before the next queue is handled.
                    jobDatabase.Save();
                    loadDatabase.Save();
                }
            }
        }

        /// <summary>
        /// Checks if job can be submitted to current queue
        /// </summary>
        /// <param name="job">job information</param>
        /// <param name="queue">queue information</param>
        /// <param name="machineList">list of machines where the job can be scheduled</param>
        /// <param name="clusterLoad">object reference related to cluster load database</param>
        /// <returns>True if job can be submitted</returns>
        private static bool CheckIfJobCanBeSubmitted(IJobEntry job, IQueueEntry queue, ILoadDatabaseInteractor clusterLoad, out IList<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>> machineList)
        {
            machineList = new List<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>>();
            if (job.Distribution == DistributionMode.None)
            {
                var machine = clusterLoad.GetAvailableMachines(job.RequestedResources).FirstOrDefault(x => Core.Utilities.IsMachineInList(x.Key, queue.AllowedMachineList)); //find first machine with enough resources
                // The job is placed on one node only if a single allowed machine can hold all
                // requested resources.
                if ((machine == null) || (machine.Equals(null))) return false;
                machineList = new List<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>>{new Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>(machine.Key, job.RequestedResources)};
                return true;                
            }

            // This template describes a single execution unit, with ExecutionUnitCount set to 1.
            // The placement code below multiplies it by the number of units given to each machine.
            MachineResources resources = new MachineResources(job.RequestedResources.ExecutionUnitMode, 1, job.RequestedResources.MemoryUnit, job.RequestedResources.MemoryPerExecutionUnit,
                                                              job.RequestedResources.DiskUnit, job.RequestedResources.DiskPerExecutionUnit, job.RequestedResources.Exclusive);

            int numberOfRequestedTasks = job.RequestedResources.ExecutionUnitCount;

            int requestedCores = numberOfRequestedTasks;
            var availableMachineList = clusterLoad.GetAvailableUnitsPerMachine(resources).Where(machine => Core.Utilities.IsMachineInList(machine.MachineInfo.Key, queue.AllowedMachineList)).ToList(); ;

            //check if there are enough cores in the cluster, if not return false
            if (numberOfRequestedTasks > availableMachineList.Sum(tracker => tracker.AvailableResourceCount))
            {
                return false;
            }
            //else try to distribute the job
            switch (job.Distribution)
            {
                case DistributionMode.Fill:
                    // Machines are taken in the order returned by the load database. Each machine
                    // is filled completely until one can hold the remainder. For example, 5 units
                    // over machines with 3 and 4 free units give 3 units on the first and 2 on the
                    // second.
                    foreach (MachineAvailablityTracker machineTracker in availableMachineList)
                    {
                        if (machineTracker.AvailableResourceCount >= requestedCores)
                        {
                            machineList.Add(new Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>(machineTracker.MachineInfo.Key, resources * requestedCores));
                            requestedCores = 0;
                            break;
                        }
                        machineList.Add(new Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>(machineTracker.MachineInfo.Key, resources * machineTracker.AvailableResourceCount));
                        requestedCores -= machineTracker.AvailableResourceCount;
                    }
                    break;

                case DistributionMode.Span:
                    int currentMachineNumber = 0;
                    int reqBeforeIt = requestedCores;
                    int machineCount = availableMachineList.Count;
                    while (requestedCores > 0)
                    {
                        // Each sweep gives at most one unit to each machine that still has a free
                        // unit. For example, 5 units over machine A with 1 free unit and machine B
                        // with 4 give A 1 unit and B 4 units.
                        if (availableMachineList[currentMachineNumber].AvailableResourceCount >= 1)
                        {
                            Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources> machine;
                            // A machine that already holds units for this job has one more unit
                            // added to its entry, so each machine appears only once.
                            if ((machine = machineList.FirstOrDefault(x => x.Key == availableMachineList[currentMachineNumber].MachineInfo.Key)) != null)
                            {
                                machine.Data += resources;
                            }
                            else
                            {
                                machineList.Add(new Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>(availableMachineList[currentMachineNumber].MachineInfo.Key, resources));
                            }
                            // The tracker's count is lowered here so that later sweeps see the
                            // units already handed out.
                            availableMachineList[currentMachineNumber].AvailableResourceCount -= 1;
                            requestedCores--;
                        }
                        currentMachineNumber++;

                        if (currentMachineNumber == machineCount)
                        {
                            currentMachineNumber = 0;
                            // A full sweep that placed nothing would otherwise loop forever, so
                            // the loop stops and the job stays unplaced.
                            if (requestedCores == reqBeforeIt)
                            {
                                LogService.Error("Scheduler has encountered an error in assigning resources for job {0}.", job.JobNumber);
                                LogService.Error("Available Cores suggest job is assignable, but resources can not be reserved.");
                                break;
                            }
                            reqBeforeIt = requestedCores;
                        }
                    }
                    break;
                default:
                    // Any other distribution mode marks the job Failed instead of leaving it
                    // queued.
                    job.Status = JobStatus.Failed;
                    job.ErrorMessage = SystemMessage.Format("Invalid Distribution mode");
                    return false;
            }

            // True is returned only when every requested unit has a machine.
            if (requestedCores == 0)
            {
                LogService.Debug("Job {0} can be submitted.", job.JobNumber);
                return true;
            }

           return false;
        }


        /// <summary>
        /// Sets the job status to be submitted
        /// </summary>
        /// <param name="job">Job information</param>
        /// <param name="machineInfo">List of machines and no. of cores</param>
        private static void SetJobToBeSubmitted(IJobEntry job, IEnumerable<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>> machineInfo)
        {
            job.Status = JobStatus.Submitted;
            job.AssignedResources = machineInfo.ToList().AsReadOnly();
            string assignedNodeNumbers = string.Empty;
            foreach (var machine in job.AssignedResources)
            {
                // ARC_NODES holds key and unit-count pairs joined by ':'. For example, two
                // machines n1 with 3 units and n2 with 2 units give "n1:3:n2:2" once the trailing
                // ':' is removed.
                assignedNodeNumbers += machine.Key + ":" + machine.Data.ExecutionUnitCount + ":";
            }

            //remove the extra ':'
            assignedNodeNumbers = assignedNodeNumbers.Remove(assignedNodeNumbers.Length - 1, 1);

            job.Environment.DictionaryData[(ConvertibleString)"ARC_NODES"] = (ConvertibleString)assignedNodeNumbers;
        }

        /// <summary>
        /// Attempts to prebook resources for a job
        /// </summary>
        /// <param name="job">Job Information</param>
        /// <param name="clusterLoad">Database reference for cluster load</param>
        /// <returns>True if successful, false otherwise</returns>
        private static bool PreReserveJobResources(ISubmittableJobEntry job, ILoadDatabaseInteractor clusterLoad)
        {
                return clusterLoad.AddClusterJobLoad(job.AssignedResources);
        }

        /// <summary>
        /// Unsets metadata to inform that the job is about to be submitted, to be used when prereservation of resources fails
        /// </summary>
        /// <param name="job">Job Information</param>
        private static void UnSetJobToBeSubmitted(IJobEntry job)
        {
            // This restores the state the job had before SetJobToBeSubmitted ran.
            job.Status = JobStatus.Queued;
            job.AssignedResources = new List<Melmedex.Rsm.Utilities.Credentials.DataEntityPair<MachineResources>>().AsReadOnly();
            if (job.Environment.DictionaryData.ContainsKey(new ConvertibleString("ARC_NODES"))) job.Environment.DictionaryData.Remove(new ConvertibleString("ARC_NODES"));
        }
    }
}
