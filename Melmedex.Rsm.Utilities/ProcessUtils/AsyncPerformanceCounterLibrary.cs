using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Melmedex.Rsm.Utilities.ProcessUtils;

/// <summary>
/// PerformanceCounter wrapper classes.
/// </summary>
public class AsyncPerformanceCounterLibrary : MarshalByRefObject
{
    internal bool ProcessNamePredicate(string processName, string processInstanceName)
    {
        if (processInstanceName.Length >= processName.Length)
        {
            var substr = processInstanceName.Substring(0, processName.Length);
            if (substr.CompareTo(processName) == 0)
            {
                if (processInstanceName.Length == processName.Length) return true;
                if (processInstanceName[processName.Length].CompareTo('#') == 0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the order of instanceNames. Returns an empty array when nothing matches.
    /// </summary>
    internal string[] FindAllInstances(string processName, string[] instanceNames)
    {
        var results = new List<string>();
        foreach (var instance in instanceNames)
        {
            if (ProcessNamePredicate(processName, instance))
                results.Add(instance);
        }

        return results.ToArray();
    }

    /// <summary>
    /// Some Spawned PIDs do not appear in in the PerformanceCounter "Process" Category. For
    /// those do a reverse search by spawned exe name and ParentPID to return the Spawned PID.
    /// </summary>
    /// <param name="spawnedProcessName"> exename of spawned process </param>
    /// <param name="parentProcessId"> parentId of spawned process </param>
    /// <param name="counterName"> counter type to look for </param>
    /// <returns> A PerformanceCounter using spawned pid, or null if not found </returns>
    public PerformanceCounter GetCounterBySpawnedNameAndParentId(int parentProcessId, string spawnedProcessName, string counterName)
    {
        return GetCounterByNameAndId(parentProcessId, spawnedProcessName, counterName, "Creating Process ID");
    }

    /// <summary>
    /// Matches the process through the "ID Process" counter value. Returns null when no instance
    /// matches.
    /// </summary>
    public PerformanceCounter GetCounterByNameAndId(int processId, string processName, string counterName)
    {
        return GetCounterByNameAndId(processId, processName, counterName, "ID Process");
    }


    /// <summary>
    /// This call makes an exclusive monitor access to the proper counter of the "Process"
    /// performance object, caller must dispose the returned counter. We need to investigate
    /// if it is possible to use a looser referencing approach to the "Process" performance
    /// object. We need to restrict the search space down to something smaller than searching
    /// the entire performance data base.
    /// </summary>
    private PerformanceCounter GetCounterByNameAndId(int processId, string processName, string counterName, string searchIdType)
    {
        // Serialises scans of the "Process" category across callers of this object. Waits up to 10
        // seconds, then returns null without scanning.
        if (Monitor.TryEnter(this, TimeSpan.FromSeconds(10.0)))
        {
            try
            {
                var category = new PerformanceCounterCategory("Process");
                var instances = category.GetInstanceNames();

                string[] matchingInstances = null;

                if (processName != null)
                    matchingInstances = FindAllInstances(processName, instances);
                else
                    return null;

                if (matchingInstances.Length == 0)
                    return null;

                // A negative processId skips the id match and returns the counterName counter of
                // the first matching instance. The caller disposes it.
                if (processId < 0)
                {
                    return new PerformanceCounter("Process", counterName, matchingInstances[0], true);
                }

                PerformanceCounter pc;
                // Every probe counter is disposed. Only the instance whose raw id equals processId
                // gets a new counterName counter, and the caller owns it.
                foreach (var instanceToTry in matchingInstances)
                {
                    pc = new PerformanceCounter("Process", searchIdType, instanceToTry, true);
                    using (pc)
                    {
                        if (pc.RawValue == processId)
                        {
                            return new PerformanceCounter("Process", counterName, instanceToTry, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // This is cheesy.  At one point, with IPC Servers, and occasionally now,
                // a process will appear in the Process Performance Category which seems to hit
                // some invalid values.. This seems to be particular to certain well behaved (cmd),
                // and ill-behaved (awbuss.exe) applications... awbuss.exe being ill-behaved, when the
                // solver's tend to throw hard errors, probably should not be probed for this
                // performance counter.
                return null;
            }
            finally
            {
                // Pulse must run while the lock is still held. It wakes one thread waiting on this
                // object.
                Monitor.Pulse(this);
                Monitor.Exit(this);
            }
        }


        // unable to connect to the counter
        return null;
    }


    /// <summary>
    /// Causes lifetime service to return an infinite lease time. This
    /// will cause the remote object to not be tracked by garbage
    /// collector allowing it to stay alive for the lifetime of the
    /// instantiating appdomain.
    /// </summary>
    public override Object InitializeLifetimeService()
    {
        return null;
    }
}
