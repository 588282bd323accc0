/*
 * Gets a status for each requested job and returns it under the id the caller passed in. Each id
 * is first normalized through the job history, and a job that is shallow-requested or has an
 * Unknown persisted status keeps its persisted status. When EnableGetAllJobStatus is set, other
 * jobs with a definition are batched into one getAllStatus cluster operation per cluster
 * configuration name, and the returned Python dictionary is parsed into statuses. Any job still
 * without a result gets its own StatusAsyncResult. Exceptions inside the main block are wrapped in
 * an operation exception.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Melmedex.Rsm.ManagementUtilities;
using System;
using Melmedex.Rsm.ManagementUtilities.History;
using Melmedex.Rsm.ManagementUtilities.Jobs;
using Melmedex.Rsm.JobManagement.Client;
using Melmedex.Rsm.JobManagement.Factories;
using Melmedex.Rsm.Utilities;
using static Melmedex.Rsm.Utilities.ApplicationConfiguration;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities.PythonUtils;

namespace Melmedex.Rsm.JobManagement.Core
{
    internal partial class GetStatusesAsyncResult
        : AbstractAsyncResult<ReadOnlyCollection<Tuple<Id, IStatusResult>>>, IGetStatusesAsyncResult
    {
        #region Machinery
        private readonly IJobInteractionFactory _interactionFactory;
        /// <summary>
        /// Materialized once in the constructor, so later changes to the caller's sequence have no
        /// effect.
        /// </summary>
        private readonly List<Id> _jobIds;
        private readonly bool _shallow;

        internal GetStatusesAsyncResult(
            IEnumerable<Id> jobIds,
            IJobHistoryManager jobHistoryManager,
            IJobInteractionFactory interactionFactory,
            bool shallow = false)
        {
            // ToList enumerates the sequence here, so a null jobIds throws ArgumentNullException
            // at construction.
            _jobIds = jobIds.ToList();
            _interactionFactory = interactionFactory;
            _shallow = shallow;
            JobHistory = jobHistoryManager;
        }

        protected IJobHistoryManager JobHistory { get; private set; }
        #endregion

        /// <summary>
        /// Shape of the two handlers below: each turns an AggregateException from a failed
        /// operation into a fallback result value.
        /// </summary>
        private delegate T OnAggregateException<out T>(AggregateException ex);

        /// <summary>
        /// Output order follows how each status was found (persisted first, then getAllStatus, then
        /// individual), not the input order.
        /// </summary>
        protected override ReadOnlyCollection<Tuple<Id, IStatusResult>> TaskOperation()
        {
            // update all of the job ids in case of StdExternalId remote paths
            // need to keep track of which updatedId maps to which one passed in
            Dictionary<Id, Id> updatedJobIds = new Dictionary<Id, Id>();
            List<Id> jobIdsCopy = new List<Id>();
            foreach (var jobid in _jobIds)
            {
                var updatedId = JobHistory.UpdateJobIdIfNeeded(jobid);
                jobIdsCopy.Add(updatedId);
                // Keyed by the updated id, so two inputs that update to the same id make Add throw
                // ArgumentException; this happens before the try block and is not wrapped.
                updatedJobIds.Add(updatedId,jobid); // keep track to all of the new ids map back to the original ids
            }

            var results = new List<Tuple<Id, IStatusResult>>();
            var clusterOperations = new List<Tuple<Id, IClusterOperationAsyncResult>>();
            var compressedResults = new List<Tuple<Id, IClusterResult>>();
            var clusterConfigurationNames = new List<string>();
            var jobDefinitions = new List<JobDefinition>();
            var jobClusterNames = new Dictionary<Id, string>();
            var clusterNameByCmdId = new Dictionary<Id, string>();
            try
            {
                foreach (Id jobId in jobIdsCopy)
                {
                    var status = JobHistory.GetPersistedStatus(jobId);
                    // No remote call here; the persisted status becomes the result and the job is
                    // skipped by both later phases.
                    if (_shallow || status.JobStatus == JobStatus.Unknown)
                    {
                        // shallow get - don't make an additional remote call to check on the job.
                        results.Add(new Tuple<Id, IStatusResult>(jobId, status));
                    }
                    else
                    {
                        JobDefinition jobDefinition = JobHistory.GetJobDefinition(jobId);
                        // A job without a definition gets no cluster name, so no getAllStatus
                        // result can match it and it falls through to the individual lookup.
                        if (jobDefinition != null)
                        {
                            jobClusterNames[jobId] = jobDefinition.ClusterConfigurationName;
                            // Keeps only the first definition per cluster name, so jobs A and B on
                            // c1 plus C on c2 start two cluster operations, not three.
                            if (!clusterConfigurationNames.Contains(jobDefinition.ClusterConfigurationName))
                            {
                                clusterConfigurationNames.Add(jobDefinition.ClusterConfigurationName);
                                jobDefinitions.Add(jobDefinition);
                            }
                        }
                    }
                }


                if (AppSettingsConfiguration.JobManagementSettings.Get<bool>("EnableGetAllJobStatus"))
                {
                    try
                    {
                        foreach (var jobDefinition in jobDefinitions)
                        {
                            // Each cluster operation gets its own new history entry; the finally
                            // block below removes the entries listed in compressedResults.
                            var newCmdId = JobHistory.CreateHistory(jobDefinition.ClusterConfiguration);
                            var getStatusResult = new ClusterOperationAsyncResult(newCmdId,
                                jobDefinition.Environment,
                                jobDefinition.ClusterConfiguration,
                                JobHistory,
                                _interactionFactory ?? new DefaultInteractionFactory(),
                                "getAllStatus");

                            clusterNameByCmdId[newCmdId] = jobDefinition.ClusterConfigurationName;
                            clusterOperations.Add(new Tuple<Id, IClusterOperationAsyncResult>(newCmdId, getStatusResult));
                            // All operations are started before any is waited on, so the clusters
                            // are queried concurrently.
                            getStatusResult.Start();
                        }
                        //call parse all status on all of the results
                        LoopOverResultsAndAddThemToList(clusterOperations,compressedResults,CancellationTokenSource, false, AllStatusExceptionHandler);
                        // On cancellation nothing is parsed, and the individual phase below also
                        // starts nothing.
                        if(!CancellationTokenSource.IsCancellationRequested)
                        {
                            // Failed operations, including those AllStatusExceptionHandler
                            // produced, are skipped, so their jobs reach the individual lookup.
                            foreach (var resultPair in compressedResults.Where(tuple => tuple.Item2.Success))
                            {
                                string clusterName;
                                if (!clusterNameByCmdId.TryGetValue(resultPair.Item1, out clusterName))
                                    continue;
                                // Only jobs whose definition named this cluster can be matched
                                // against that cluster's dictionary.
                                var clusterJobIds = jobIdsCopy.Where(id => jobClusterNames.ContainsKey(id) && jobClusterNames[id] == clusterName).ToList();
                                // Passing the growing results list means a job already resolved is
                                // never added twice.
                                results.AddRange(ParseAllStatusResultsAndDeduplicate(resultPair.Item2, clusterJobIds, results));
                            }
                        }
                    }
                    finally
                    {
                        // Runs even when parsing throws, so the history entries in
                        // compressedResults are removed either way.
                        foreach (var compressedResult in compressedResults)
                        {
                            JobHistory.Remove(compressedResult.Item1);
                        }
                    }
                }
                //do individual get status for any that you could not get an status for in all gets
                List<Tuple<Id, IStatusAsyncResult>> getStatusesResults = new List<Tuple<Id, IStatusAsyncResult>>();
                // Snapshot of every id resolved so far; anything missing gets an individual status
                // operation.
                var resultsIds = results.Select(x => x.Item1).ToArray();
                foreach (var id in jobIdsCopy)
                {
                    if (resultsIds.Contains(id))
                        continue;

                    // Skips instead of breaking, so once cancelled the rest of the ids are passed
                    // over without starting work.
                    if (CancellationTokenSource.Token.IsCancellationRequested)
                        continue;

                    var statusAsyncResult = new StatusAsyncResult(id, JobHistory,
                        _interactionFactory ?? new DefaultInteractionFactory(), new DefaultFileHandlerFactory());
                    statusAsyncResult.Start();
                    getStatusesResults.Add(new Tuple<Id, IStatusAsyncResult>(id, statusAsyncResult));
                }
                LoopOverResultsAndAddThemToList(getStatusesResults, results, CancellationTokenSource, false, IndividualStatusExceptionHandler);
            }
            catch(Exception ex)
            { 
                // The original exception goes in as the inner exception of the operation
                // exception.
                throw Melmedex.Rsm.JobManagement.Utilities.Utilities.CreateOperationException(Message.Format("Exception during getting job statuses."), new Id("GetStatuses"),
                    new OperationResult(false), ex);
            }
            var withLocalIds = new List<Tuple<Id, IStatusResult>>();
            foreach (var result in results)
            {
                // Result ids are the updated ids, so this lookup restores the id the caller passed
                // in.
                var id = updatedJobIds[result.Item1];
                withLocalIds.Add(new Tuple<Id, IStatusResult>(id,result.Item2));
            }
            return withLocalIds.AsReadOnly();
        }


        /// <summary>
        /// A JobNotFoundException inside the aggregate maps to Unknown; any other failure gives
        /// default(JobStatus). Both are marked unsuccessful.
        /// </summary>
        private static StatusResult IndividualStatusExceptionHandler(AggregateException aex)
        {
            JobNotFoundException ex;
            return new StatusResult(false,
                aex.Contains<JobNotFoundException>(out ex) ? JobStatus.Unknown : default(JobStatus), false);
        }

        /// <summary>
        /// Success=false is what makes the filter in TaskOperation ignore this cluster's output.
        /// </summary>
        private static ClusterOperationResult AllStatusExceptionHandler(AggregateException aex)
        {
            return new ClusterOperationResult(){Success=false};
        }

        /// <summary>
        /// Versions after 18.1 allow for a shell script to be sent to querry the all status of all jobs.
        /// This method ensures that the results from those jobs are de-duped, that is, if we have successfully gotten results
        /// from inquiring about their individual status we shouldn't try to get their statuses from the results
        /// of the allStatus get.
        /// </summary>
        /// <param name="compressedResult">Result of ClusterOperation with the allStatus command as a serialized python dict.</param>
        /// <param name="jobList">The list of jobIds</param>
        /// <param name="resultsToIgnore">The results already acquired from the individual status results.</param>
        private static ReadOnlyCollection<Tuple<Id, IStatusResult>> ParseAllStatusResultsAndDeduplicate(IClusterResult compressedResult, IEnumerable<Id> jobList, IEnumerable<Tuple<Id, IStatusResult>> resultsToIgnore)
        {
            var nonNullResults = new List<Tuple<Id, IStatusResult>>();
            if (jobList == null) throw new ArgumentNullException("jobList");
            // Materialized once because it is searched for every dictionary key.
            var historyCmdIds = jobList.ToArray();
            var python = new PythonContainer();
            // Only the first output item is read as the serialized Python data.
            if (compressedResult.OutputData.Any())
            {
                python.FromXmlString(compressedResult.OutputData[0]);
            }
            else
            {
                // A successful run without output is treated as an error; the outer catch in
                // TaskOperation wraps it. A failed run just yields no statuses.
                if (compressedResult.Success)
                {
                    throw new InvalidOperationException(
                        "No output data was found from the parseAllStatus result but the result was successful.");
                }
                else
                {
                    LogService.Warn("No Output data was found from the failed ParseAllStatus Result");
                    return nonNullResults.AsReadOnly();
                }
            }
            // python should contain exactly one variable
            // the PythonDictionary we are looking for
            if (python.Count() == 0 || !python[0].IsPythonDictionary())
            {
                throw new InvalidOperationException(
                    "Expected PythonDictionary from successful allStatus results");
            }

            var resultDictAsContainer = python[0] as PythonDictionary;
            if (resultDictAsContainer == null)
            {
                throw new InvalidOperationException(
                    "IsPythonDictionary is broken");
            }
            //allStatus shell script is designed to output {'-1':'-1'} if there are no jobs.
            if (resultDictAsContainer.Dictionary.Count == 1 && resultDictAsContainer.Dictionary.ContainsKey("-1"))
            {
                //-1 signifies that the dictionary is empty
                LogService.Debug(
                    "AllStatus from cluster returned no jobs. Checking them individually.");
                return nonNullResults.AsReadOnly();
            }
            string orphanedClusterJobIds = string.Empty;
            foreach (var pair in resultDictAsContainer.Dictionary)
            {
                Id historyIdCmdId =
                    historyCmdIds.FirstOrDefault(x => x.RealId == pair.Key); // get customer exposed job id
                if (historyIdCmdId != null && historyIdCmdId.InternalId!=null && historyIdCmdId.RealId != null)
                {
                    // Compares Ids by equality with those already resolved, which removes
                    // duplicates across clusters and phases.
                    if (!resultsToIgnore.Select(x => x.Item1).Contains(historyIdCmdId))
                    {
                        JobStatus jobstatus;
                        // Enum.TryParse ignores case and also accepts numeric strings; an
                        // unparseable value still gives a successful result with
                        // default(JobStatus).
                        nonNullResults.Add(Enum.TryParse(pair.Value, true, out jobstatus)
                            ? new Tuple<Id, IStatusResult>(historyIdCmdId,
                                new StatusResult(true, jobstatus, false))
                            : new Tuple<Id, IStatusResult>(historyIdCmdId,
                                new StatusResult(true, default(JobStatus), false)));
                    }
                }
                else
                {
                    // Keys with no matching job, or whose match lacks an InternalId or RealId, are
                    // only collected for the debug log, each followed by a comma and space.
                    orphanedClusterJobIds += pair.Key + ", ";
                }
            }

            // Logged even when every key matched, in which case the list is empty.
            LogService.Debug("AllStatus could not associate clusterJobId's: {0}", orphanedClusterJobIds);
            return nonNullResults.AsReadOnly();
        }
    }
}
