/*
 * Declares the job, queue, unit and wire-message enumerations. MessageIntent fixes the byte
 * values, and the other byte-backed enums take their members from MessageIntent, so each of those
 * members shares a byte with an intent. For example, PacketType.CommData and SubmitJobToMaster are
 * both 11, and changing an intent value silently changes the members built on it.
 */
namespace Melmedex.Rsm.Arc.Core
{
	public enum DistributionMode
	{
		None,
		Fill,
		Span
	}

	/// <summary>
	/// No explicit values, so members count up from 0 in declaration order: NotFound is 0, the
	/// default of an unset field, and History is 12. Inserting a member shifts every later one.
	/// </summary>
	public enum JobStatus
	{
		NotFound,
		Queued,
		Submittable,
		Submitting,
		ResourcesHeld,
		Submitted,
		Running,
		CouldntStart,
		Failed,
		Cancelled,
		Finished,
		Lost,
		History
	}

	public enum QueueStatus
	{
		Active,
		Closed,
		Disabled
	}

	/// <summary>
	/// Byte values travel as the packet's final byte; renumbering breaks peers built with the old
	/// values. Request and reply sit in adjacent pairs, and 41 and 42 are not used.
	/// </summary>
	public enum MessageIntent : byte
	{
		SubmitJobToMaster = 11,
		SubmittedJobFromMaster = 12,

		StatusJobToMaster = 13,
		StatusedJobFromMaster = 14,

		CancelJobToMaster = 15,
		CanceledJobFromMaster = 16,

		SubmitJobToSlave = 17,
		SubmittedJobFromSlave = 18,

		SubmitResourceRequestToSlave = 19,
		SubmittedResourceRequestFromSlave = 20,

		SubmitResourceUnloadToSlave = 21,
		SubmittedResourceUnloadFromSlave = 22,

		KillJobToSlave = 23,
		KilledJobFromSlave = 24,

		SlaveUpdateLoad = 25,
		SlaveUpdatedLoad = 26,

		SlaveUpdateJobStatus = 27,
		SlaveUpdatedJobStatus = 28,

		GetAllJobsStatusToMaster = 29,
		GetAllJobsStatusFromMaster = 30,

		GetQueuesToMaster = 31,
		GetQueuesFromMaster = 32,

		LaunchSecondaryProcessToMaster = 33,
		LaunchSecondaryProcessFromMaster = 34,

		LaunchSecondaryProcessToSlave = 35,
		LaunchSecondaryProcessFromSlave = 36,

		/// <summary>
		/// The add, modify and remove requests, 37 to 39, all share the single reply
		/// SetQueuesFromMaster at 40 instead of forming pairs.
		/// </summary>
		AddQueuesToMaster = 37,
		ModQueuesToMaster = 38,
		RemQueuesToMaster = 39,
		SetQueuesFromMaster = 40,

		GetSlaveInfoToSlave = 43,
		GetSlaveInfoFromSlave = 44,
		SetSlaveInfoToSlave = 45,
		SetSlaveInfoFromSlave = 46,

		GetDatabaseDirectoryToMaster = 47,
		GetDatabaseDirectoryFromMaster = 48,

		GetNodeLoadInformationToMaster = 49,
		GetNodeLoadInformationFromMaster = 50
	}

	public enum ExecutionUnits
	{
		Cores,
		Sockets
	}

	/// <summary>
	/// Counted from Byte at 0 up to PetaByte at 5, one step per unit in declaration order.
	/// </summary>
	public enum DataUnits
	{
		Byte,
		KiloByte,
		MegaByte,
		GigaByte,
		TeraByte,
		PetaByte
	}

	//increasing values lower down the order
	public enum ObjectType
	{
		Secure = 1,
		Normal = 2,
		Incomplete = 4
	}

	// Request/reply intent pairs the arc tools send, named as the tools name them.
	public enum MessageClassification : byte
	{
		START_KILL_PROCESS = MessageIntent.CancelJobToMaster,
		STOP_KILL_PROCESS = MessageIntent.CanceledJobFromMaster,
		START_SECURE_LAUNCH_PROCESS = MessageIntent.LaunchSecondaryProcessToMaster,
		STOP_SECURE_LAUNCH_PROCESS = MessageIntent.LaunchSecondaryProcessFromMaster,
		START_GET_NODELOAD = MessageIntent.GetNodeLoadInformationToMaster,
		STOP_GET_NODELOAD = MessageIntent.GetNodeLoadInformationFromMaster,
		START_GET_QUEUES = MessageIntent.GetQueuesToMaster,
		STOP_GET_QUEUES = MessageIntent.GetQueuesFromMaster
	}

	/// <summary>
	/// Job is 13 and DataStore is 29, so casting them to MessageIntent gives StatusJobToMaster and
	/// GetAllJobsStatusToMaster.
	/// </summary>
	public enum CommandTargets : byte
	{
		Job = MessageIntent.StatusJobToMaster,
		DataStore = MessageIntent.GetAllJobsStatusToMaster
	}

	public enum JobCommands : byte
	{
		JobStatus = MessageIntent.StatusedJobFromMaster
	}

	public enum DataCommands : byte
	{
		JobStatus = MessageIntent.GetAllJobsStatusFromMaster
	}

	public enum PacketType : byte
	{
		CommData = MessageIntent.SubmitJobToMaster,
		CommandResponse = MessageIntent.SubmittedJobFromMaster
	}

	/// <summary>
	/// Off reuses 40 and Return reuses 32, the same bytes as the set-queues and get-queues replies.
	/// </summary>
	public enum CommandLineRespond : byte
	{
		Off = MessageIntent.SetQueuesFromMaster,
		Return = MessageIntent.GetQueuesFromMaster
	}

	public enum JobSubmissionState
	{
		Success = 0,
		ExceptionOccurred = 1,
		NoMessageReceived = 2,
		RunningOutsideOfRsm = 3
	}
}
