/*
 * Keeps a database of machines paired with their free resources, matching entries to machines
 * through Utilities.MachinesAreTheSame. Queries pick the machines whose resources meet a minimum
 * and work out how many units fit on each. Job loads are subtracted from the matching entries and
 * added back on removal, and AddClusterJobLoad calls RemoveClusterJobLoad to undo pairs it has
 * already applied. UpdateClusterLoad overwrites an entry's resources, or inserts a new entry for
 * an unknown machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Rsm.Arc.Core.Data;
using Melmedex.Rsm.Utilities;
using Melmedex.Rsm.Utilities.Credentials;
using Melmedex.Rsm.Utilities.Databases;

namespace Melmedex.Rsm.Arc.Core.Managers
{
	public class LoadManager : AbstractDatabaseOperations<DataEntityPair<MachineResources>>, IExtendedLoadDatabaseInteractor
	{
		public LoadManager(string fileName, bool clean) : base(fileName, clean, "loadDatabase", "1")
		{
		}

		public IEnumerable<DataEntityPair<MachineResources>> GetAllMachines()
		{
			// ToList gives the caller its own list of entries, so later additions to Database
			// don't show in it, though the entry objects are shared.
			return Database.ToList();
		}

		public IEnumerable<DataEntityPair<MachineResources>> GetAvailableMachines(MachineResources minimumResources)
		{
			// Where is deferred, so the filter runs against Database each time the result is
			// enumerated, not once at call time.
			return Database.Where(x => x.Data >= minimumResources);
		}

		public IEnumerable<MachineAvailablityTracker> GetAvailableUnitsPerMachine(MachineResources singleUnitResources)
		{
			var availableMachines = GetAvailableMachines(singleUnitResources);
			// The unit count is the machine's resources divided by one unit's resources; ToList
			// fixes these counts at call time.
			return availableMachines.Select(machine => new MachineAvailablityTracker(machine.Data/singleUnitResources, machine)).ToList();
		}

		protected override void AddDefaultDatabaseEntry()
		{
		}
		public bool AddClusterJobLoad(IEnumerable<DataEntityPair<MachineResources>> load)
		{
			var applied = new List<DataEntityPair<MachineResources>>();
			foreach (var pair in load)
			{
				// Pairs already applied are restored if a later pair returns false, but stay
				// subtracted if a later pair throws, so a thrown call can leave the database partly loaded.
				var databaseEntry = Database.FirstOrDefault(x => Utilities.MachinesAreTheSame(pair.Key, x.Key));
				if (databaseEntry != null)
				{
					try
					{
						// The subtraction may throw InvalidOperationException, which is taken to
						// mean the load doesn't fit; the pairs applied so far are then added back
						// and false is returned.
						databaseEntry.Data -= pair.Data;
						applied.Add(pair);
						continue;
					}
					catch (InvalidOperationException)
					{
						RemoveClusterJobLoad(applied);
						return false;
					}
				}
				throw new InvalidOperationException("Tried to add load to a machine that doesn't exist in the database");
			}
			return true;
		}

		public void RemoveClusterJobLoad(IEnumerable<DataEntityPair<MachineResources>> load)
		{
			foreach (var pair in load)
			{
				var databaseEntry = Database.FirstOrDefault(x => Utilities.MachinesAreTheSame(pair.Key, x.Key));
				if (databaseEntry != null)
				{
					databaseEntry.Data += pair.Data;
				}
				else
				{
					throw new InvalidOperationException("Tried to remove load from a machine that doesn't exist in the database");
				}
			}
		}

		public void UpdateClusterLoad(DataEntityPair<MachineResources> currentLoad)
		{
			var databaseEntry = Database.FirstOrDefault(x => Utilities.MachinesAreTheSame(currentLoad.Key, x.Key));
			if (databaseEntry != null)
			{
				databaseEntry.Data = currentLoad.Data;
			}
			else
			{
				// The caller's pair object itself is stored, not a copy.
				Database.Add(currentLoad);
			}
		}

		public bool SetMachineAvailability(string machineName, bool availability)
		{
			MachineResources availableResources;
			if (TryGetResourcesByMachine(machineName, out availableResources))
			{
				availableResources.Available = availability;
				return true;
			}
			return false;
		}

		public bool ValidateSlaveUsage()
		{
			var slaveEntry = Database.FirstOrDefault(x => Utilities.SameAsThisMachine(x.Key));
			return slaveEntry != null;
		}

		public DataEntityPair<MachineResources> GetSlaveLoad()
		{
			// First throws when no entry matches this machine, so callers should check
			// ValidateSlaveUsage first.
			return Database.First(x => Utilities.SameAsThisMachine(x.Key));
		}

		private bool TryGetResourcesByMachine(string machineName, out MachineResources resources)
		{
			// A fresh instance is assigned so that the out parameter is never left unassigned when
			// no match is found.
			resources = new MachineResources();
			var databaseMatch = Database.FirstOrDefault(x => Utilities.MachinesAreTheSame(x.Key, machineName));
			if (databaseMatch == null)
				return false;
			resources = databaseMatch.Data;
			return true;
		}

	}
}
