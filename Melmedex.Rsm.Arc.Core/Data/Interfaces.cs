/*
 * Declares job, process and queue record contracts as a chain of interfaces, each adding members
 * to the one it extends. A posted request carries only a job number, process info adds a machine
 * name, and a launchable process adds the command, arguments, directories, output files and
 * environment. A submittable job adds queue, resource and distribution data, and a full job entry
 * adds status, timing, a stop event and sub-job numbering. A sub-process extends the launch
 * contract with a settable sub-job id, while queue entries share no base with the job types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.Data
{
	public interface ISubmittableJobEntry : ILaunchProcess
	{
		ReadOnlyCollection<DataEntityPair<MachineResources>> AssignedResources { get; set; }
		string MasterNode { get; }
		string Queue { get; }

		string AliasName { get; }
		DistributionMode Distribution { get; }

		MachineResources RequestedResources { get; }
	}

	public interface ILaunchProcess : IProcessInfo
	{
		string CommandLine { get; }
		ConvertibleList Arguments { get; }

		string WorkingDirectory { get; }
		string OutputFile { get; }

		string ErrorFile { get; }
		string ErrorMessage { get; set; }

		ConvertibleDictionary Environment { get; }
	}

	public interface IProcessInfo : IPostRequestEntry
	{
		string MachineName { get; }
	}

	public interface IPostRequestEntry
	{
		int JobNumber { get; }
	}

	public interface ILaunchSubProcess : ILaunchProcess
	{
		int SubJobId { get; set; }
	}

	public interface IJobEntry : ISubmittableJobEntry
	{
		List<DataEntityPair<ConvertibleList>> JobProcessIds { get; set; }

		JobStatus Status { get; set; }
		bool AreResourcesReclaimed { get; set; }

		DateTime EndTime { get; set; }

		string UserName { get; }
		DateTime SubmissionTime { get; }

		ManualResetEvent JobStopEvent { get; }
		bool IsTerminal { get; }

		bool IsDistributedToMultipleMachines { get; }

		int GetSubJobIdAndIncrement();
	}

	public interface IQueueEntry
	{
		QueueStatus Status { get; }
		int Priority { get; }
		TimeSpan StartTime { get; }
		TimeSpan StopTime { get; }
		int AllowedMaxNumberOfJobs { get; }
		ReadOnlyCollection<string> AllowedMachineList { get; }
		ReadOnlyCollection<string> AllowedUserList { get; }
	}
}
