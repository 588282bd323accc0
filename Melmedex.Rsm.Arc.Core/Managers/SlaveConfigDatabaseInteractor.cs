/*
 * Keeps the execution node's configuration in a database file that is expected to hold exactly one
 * entry, seeded with the local host name as key and a new config. Reads reload the file and return
 * element 0 only when the count is exactly one. Writes overwrite element 0 and save. A static lock
 * serializes these calls across every instance.
 */
using System;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Arc.Core.Managers;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
	public class SlaveConfigDatabaseInteractor : AbstractDatabaseOperations<DataEntityPair<SlaveNodeConfigInfo>>, ISlaveConfigDatabaseInteractor
	{
		private static readonly object LockObject = new object();

		public SlaveConfigDatabaseInteractor( string fileName, bool clean )
			: base( fileName, clean, "slaveConfigDatabase", "1" )
		{
		}

		protected override void AddDefaultDatabaseEntry()
		{
			DataEntityPair<SlaveNodeConfigInfo> defaultSlaveConfig = new DataEntityPair<SlaveNodeConfigInfo>( Utilities.GetHostName(),
			                                                                                                   new SlaveNodeConfigInfo() );
			this.Database.Add( defaultSlaveConfig );
		}

		/// <summary>
		/// Used for validation from the slave config database file
		/// </summary>
		public bool ValidateSlaveUsage()
		{
			lock ( LockObject )
			{
				return this.Database.Count == 1;
			}
		}

		public bool TryGetSlaveNodeConfigInfo( out SlaveNodeConfigInfo info, out Exception ex )
		{
			lock ( LockObject )
			{
				// The file is loaded before the count check, so validation runs against the stored
				// contents.
				this.Load();
				// Both out values are preset. On failure, info stays a fresh config and ex carries
				// the message.
				info = new SlaveNodeConfigInfo();
				ex = new Exception();

				// ValidateSlaveUsage takes LockObject again, which works because Monitor locks are
				// re-entrant on the same thread.
				if ( !this.ValidateSlaveUsage() )
				{
					ex = new Exception( "Execution node usage could not be validated" );
					return false;
				}

				info = this.Database[0].Data;
				return true;
			}
		}

		public bool TrySetSlaveNodeConfigInfo( SlaveNodeConfigInfo info, out Exception ex )
		{
			ex = new Exception();
			lock ( LockObject )
			{
				// The entry is rekeyed by the info's MasterMachineName, replacing the host-name
				// key set by the seed. Nothing catches errors here, so a Save exception reaches
				// the caller instead of ex.
				this.Database[0] = new DataEntityPair<SlaveNodeConfigInfo>( info.MasterMachineName, info );
				this.Save();
				return true;
			}
		}
	}
}
