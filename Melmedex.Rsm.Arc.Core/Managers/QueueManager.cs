/*
 * Stores named queue entries in a versioned database file through the base class, seeded with a
 * "default" and a "local" queue. Add, modify and remove take LoadSaveLockObject, change the
 * in-memory list, then call Save after releasing the lock. They report failure through a bool and
 * an out exception instead of throwing. Queues are matched by exact, case-sensitive key
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;
using Melmedex.Rsm.Utilities.Locale;

namespace Melmedex.Rsm.Arc.Core.Managers
{
	public class QueueManager : AbstractDatabaseOperations<DataEntityPair<QueueEntry>>,
	                            IQueueDatabaseInteractor
	{
		/// <summary>
		/// Built-in names: TryRemoveQueue refuses to delete either one.
		/// </summary>
		public const string DefaultQueueName = "default";

		public const string LocalQueueName = "local";

		public QueueManager( string fileName, bool clean )
			:
				base( fileName, clean, "queueConfigDatabase", "1" )
		{
		}

		/// <summary>
		/// Both built-in queues get identical settings: a span from 00:00:00 to 23:59:59.9999999
		/// (MinValue and MaxValue time of day), the local host as the only machine, and "all" in
		/// the user list.
		/// </summary>
		protected override void AddDefaultDatabaseEntry()
		{
			DataEntityPair<QueueEntry> defaultQueue;
			defaultQueue = new DataEntityPair<QueueEntry>(DefaultQueueName,
				new QueueEntry(0, DateTime.MinValue.TimeOfDay, DateTime.MaxValue.TimeOfDay, true, -1,
					new List<string> { Utilities.GetHostName() }, new List<string> { "all" }));
			var localQueue = new DataEntityPair<QueueEntry>(LocalQueueName,
				new QueueEntry(0, DateTime.MinValue.TimeOfDay, DateTime.MaxValue.TimeOfDay, true, -1,
					new List<string> { Utilities.GetHostName() }, new List<string> { "all" }));
			this.Database.Add(defaultQueue);
			this.Database.Add(localQueue);
		}

		/// <summary>
		/// Because this is an iterator, the lock is taken on the first MoveNext and held until
		/// enumeration ends or the enumerator is disposed. Each result is a new pair around the
		/// same key and Data.
		/// </summary>
		public IEnumerable<DataEntityPair<QueueEntry>> GetActiveQueues()
		{
			lock ( this.LoadSaveLockObject )
			{
				foreach ( DataEntityPair<QueueEntry> queue in this.Database )
				{
					if ( queue.Data.Status == QueueStatus.Active )
					{
						yield return new DataEntityPair<QueueEntry>( queue.Key, queue.Data );
					}
				}
			}
		}

		/// <summary>
		/// ToList takes a snapshot under the lock, so callers can enumerate it without holding the
		/// lock.
		/// </summary>
		public IEnumerable<DataEntityPair<QueueEntry>> GetAllQueues()
		{
			lock ( this.LoadSaveLockObject )
			{
				return this.Database.ToList();
			}
		}

		public bool TryAddQueue( DataEntityPair<QueueEntry> queuePair, out Exception ex, out bool alreadyExists )
		{
			// alreadyExists lets callers tell a duplicate name apart from other failures, which
			// are reported only through ex.
			alreadyExists = false;
			try
			{
				lock ( this.LoadSaveLockObject )
				{
					// ex is set to an empty QueueException even on success, so callers should
					// check the return value rather than whether ex is null.
					ex = new QueueException();

					if ( this.Database.FirstOrDefault( x => x.Key == queuePair.Key ) != null )
					{
						alreadyExists = true;
						ex =
							new QueueException(
								SystemMessage.Format( "{0} - The queue name already exists.", new object[] { queuePair.Key } ) );
						return false;
					}

					this.Database.Add( queuePair );
				}

				// A Save exception is caught below and returns false, even though the queue is
				// already in the in-memory list.
				this.Save();
				return true;
			}
			catch ( Exception e )
			{
				ex = e;
			}
			return false;
		}

		public bool TryModifyQueue( DataEntityPair<QueueEntry> queuePair, out Exception ex )
		{
			try
			{
				lock ( this.LoadSaveLockObject )
				{
					ex = new QueueException();
					DataEntityPair<QueueEntry> queue = this.Database.FirstOrDefault( x => x.Key == queuePair.Key );

					if ( queue == null )
					{
						ex =
							new QueueException(
								SystemMessage.Format( "Couldn't find queue named: {0}", new object[] { queuePair.Key } ) );
						return false;
					}


					// Replacement is done by removing and re-adding, so the modified queue moves
					// to the end of the list and is listed last by the other methods.
					this.Database.Remove( queue );
					this.Database.Add( queuePair );
				}
				this.Save();
				return true;
			}
			catch ( Exception e )
			{
				ex = e;
			}
			return false;
		}

		public bool TryRemoveQueue( string name, out Exception ex )
		{
			try
			{
				lock ( this.LoadSaveLockObject )
				{
					ex = new QueueException();
					DataEntityPair<QueueEntry> queue = this.Database.FirstOrDefault( x => x.Key == name );

					if ( queue == null )
					{
						ex =
							new QueueException(
								SystemMessage.Format( "Couldn't find queue named: {0}", new object[] { name } ) );
						return false;
					}
					// The existence check runs first, so a missing built-in queue is reported as
					// not found instead of as protected.
					if ( name == DefaultQueueName || name == LocalQueueName )
					{
						ex = new QueueException( SystemMessage.Format( "The built-in queue name: {0}, cannot be removed.", new object[] { name } ) );
						return false;
					}
					this.Database.Remove( queue );
				}
				this.Save();
				return true;
			}
			catch ( Exception e )
			{
				ex = e;
			}
			return false;
		}

		/// <summary>
		/// Appends a machine to the default queue's allowed list. If the default queue is absent,
		/// the list is reseeded through AddDefaultDatabaseEntry before the machine is added.
		/// Nothing is saved here.
		/// </summary>
		public void AddMachineToDefaultQueue( string machineName )
		{
			lock ( this.LoadSaveLockObject )
			{
				DataEntityPair<QueueEntry> defaultQueue = this.Database.FirstOrDefault( x => x.Key.Equals( QueueManager.DefaultQueueName ) );
				if ( defaultQueue == null )
				{
					this.AddDefaultDatabaseEntry();
					defaultQueue = this.Database.First( x => x.Key.Equals( QueueManager.DefaultQueueName ) );
				}

				if ( !defaultQueue.Data.AllowedMachineList.Contains( machineName ) )
				{
					// ReadOnlyCollection cannot be added to, so the list is copied, extended and
					// reassigned.
					List<string> allowedMachines = new List<string>( defaultQueue.Data.AllowedMachineList );
					allowedMachines.Add( machineName );
					defaultQueue.Data.AllowedMachineList = allowedMachines.AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Builds one string from every queue's eight fields, each followed by the separator /\/\/.
		/// Times are formatted hh:mm:ss, so 23:59:59.9999999 prints as 23:59:59, and a job limit of
		/// -1 prints as "*". On an exception the error is logged and false is returned, and
		/// queueList may hold a partial result.
		/// </summary>
		public bool TryGetAllQueuesList( out string queueList )
		{
			queueList = string.Empty;
			try
			{
				foreach ( var queue in this.Database )
				{
					string[] propertyStrings =
					{
					queue.Key,
					queue.Data.Status.ToString(),
					queue.Data.Priority.ToString(),
					queue.Data.StartTime.ToString("hh\\:mm\\:ss"),
					queue.Data.StopTime.ToString("hh\\:mm\\:ss"),
					queue.Data.AllowedMaxNumberOfJobs == -1
						? "*"
						: queue.Data.AllowedMaxNumberOfJobs.ToString(),
					Utilities.ListToColonDelimitedString( queue.Data.AllowedMachineList, "None" ),
					Utilities.ListToColonDelimitedString( queue.Data.AllowedUserList, "None" )
				};
					foreach ( string propertyString in propertyStrings )
					{
						queueList += propertyString + "/\\/\\/";
					}
				}
			}
			catch ( Exception e )
			{
				LogService.Error( "Error getting Queues list" );
				LogService.LogException( e );
				return false;
			}
			return true;
		}
	}
}
