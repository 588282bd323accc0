/*
 * Base for packet handlers. Each subclass names its Port and does its work in
 * PerformOperationBasedOnStreamData. The shared CheckIfDataIsFinishedAndValidated reads the intent
 * byte at the end of the received bytes, picks the payload type that intent carries and passes the
 * bytes to VerifyPacketDataFinisher for that type.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Communication;
using Melmedex.Rsm.Utilities.Credentials;

namespace Melmedex.Rsm.Arc.Core.SocketDataHandler
{
	public abstract class AbstractDataHandler<T1> : IPacketDataHandler<T1>
	{
		public abstract int Port
		{
			get;
		}

		/// <summary>
		/// The intent is read from the final byte, so an empty list throws before any check runs.
		/// </summary>
		public bool CheckIfDataIsFinishedAndValidated( IList<byte> data )
		{
			// Each intent is checked against the payload type it carries; an intent not listed
			// here, reply intents included, is never complete.
			switch ( ( MessageIntent )data.Last() )
			{
				// Job submissions to the master or a node carry a JobEntry wrapped with
				// credentials, so a packet ending in 11 or 17 is checked as that type.
				case MessageIntent.SubmitJobToMaster:
				case MessageIntent.SubmitJobToSlave:
					{
						return Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<CredentialEntityInfo<JobEntry>>( data );
					}
				case MessageIntent.CancelJobToMaster:
				case MessageIntent.KillJobToSlave:
				case MessageIntent.LaunchSecondaryProcessToMaster:
				case MessageIntent.LaunchSecondaryProcessToSlave:
					{
						return Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<CredentialEntityInfo<ProcessRequest>>( data );
					}
				// These intents carry a bare JobEntry with no credentials.
				case MessageIntent.StatusJobToMaster:
				case MessageIntent.SubmitResourceRequestToSlave:
				case MessageIntent.SubmitResourceUnloadToSlave:
				case MessageIntent.SlaveUpdateJobStatus:
					{
						return Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<JobEntry>( data );
					}
				case MessageIntent.AddQueuesToMaster:
				case MessageIntent.ModQueuesToMaster:
				case MessageIntent.RemQueuesToMaster:
					{
						return
							Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<DataEntityPair<QueueEntry>>( data );
					}
				case MessageIntent.SlaveUpdateLoad:
					{
						return
							Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<DataEntityPair<MachineResources>>( data );
					}
				// Only this reply intent is checked, because it carries a dictionary rather than a
				// single item.
				case MessageIntent.GetNodeLoadInformationFromMaster:
					{
						return
							Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<
								ConvertibleDictionary<DataEntityPair<MachineResources>, SlaveNodeConfigInfo>>( data );
					}
				// All three requests are checked as a DataStore payload.
				case MessageIntent.GetAllJobsStatusToMaster:
				case MessageIntent.GetQueuesToMaster:
				case MessageIntent.GetNodeLoadInformationToMaster:
					{
						return Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<DataStore>( data );
					}
				// The database-directory reply is checked here too, along with its request and
				// GetSlaveInfoToSlave, as a ConvertibleString.
				case MessageIntent.GetSlaveInfoToSlave:
				case MessageIntent.GetDatabaseDirectoryToMaster:
				case MessageIntent.GetDatabaseDirectoryFromMaster:
					{
						return Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<ConvertibleString>( data );
					}
				case MessageIntent.SetSlaveInfoToSlave:
					{
						return
							Rsm.Utilities.Communication.Utilities.VerifyPacketDataFinisher<SlaveNodeConfigInfo>( data );
					}
				// Casting a byte to the enum never fails, so a byte with no member, such as 41,
				// also lands here and returns false.
				default:
					{
						return false;
					}
			}
		}

		/// <summary>
		/// Left to each subclass, which receives the gathered packet and the T1 object it acts on.
		/// </summary>
		public abstract void PerformOperationBasedOnStreamData( StreamPacketInfo dataGatherer, T1 interactionObject );
	}
}
