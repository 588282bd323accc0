/*
 * Keeps one dispatcher's name, status, list number and job tags, and takes a lock on the tag list
 * for every read or write of it. ParseDestinationJobs turns cached jobs into tags and replaces the
 * list in one step. Clone builds a copy that holds a clone of each tag.
 */
using System;
using System.Collections.Generic;

namespace Melmedex.Rsm.UI.Common.JobMonitor
{
  /// <summary>
  /// <para>
  /// Holds the dispatcher status, all jobs and refresh status metadata.
  /// </para>
  /// </summary>
  internal sealed class DispatcherInformation : ICloneable
  {
    readonly List<JobViewItemTag> _jobs;

    volatile DispatcherStatus _status;

    int _listNum = -1;

    internal DispatcherInformation(string dispatcherName)
    {
      DispatcherName = dispatcherName;
      _jobs = new List<JobViewItemTag>();
      _status = DispatcherStatus.Unavailable;
    }

    internal void ParseDestinationJobs(IEnumerable<CachedJob> jobs)
    {
      var jobTags = new List<JobViewItemTag>();

      foreach (var j in jobs)
      {
        var jobState = JobStateHelper.ToJobState(j.Status);
        var viewedJob = new ViewedJobId(j);
        var tag = new JobViewItemTag(viewedJob, jobState, j.IsReleased);

        jobTags.Add(tag);
      }

      // The tags are built outside the lock, so the swap in SetJobs is short and readers never see
      // a half-filled list.
      SetJobs(jobTags);
    }

    internal void AddJob(JobViewItemTag jobTag)
    {
      lock (_jobs)
      {
        _jobs.Add(jobTag);
      }
    }

    internal void SetJobs(IEnumerable<JobViewItemTag> jobTags)
    {
      lock (_jobs)
      {
        _jobs.Clear();
        _jobs.AddRange(jobTags);
      }
    }

    internal string DispatcherName { get; private set; }
    internal DispatcherStatus Status { get { return _status; } set { _status = value; } }
    /// <summary>
    /// The lock is held across each yield, so it stays taken until the caller finishes or disposes
    /// the enumeration.
    /// </summary>
    internal IEnumerable<JobViewItemTag> Jobs { get { lock (_jobs) { foreach (var j in _jobs) { yield return j; } } } }
    internal int ListNum { get { return _listNum; } set { _listNum = value; } }

    internal DispatcherInformation CloneAsDispatcher(string dispatcherName)
    {
      var another = Clone() as DispatcherInformation;

      another.DispatcherName = dispatcherName;

      return another;
    }

    /// <inheritdoc />
    public object Clone()
    {
      var another = new DispatcherInformation(DispatcherName) { Status = Status, _listNum = _listNum };

      // Reading through Jobs keeps this instance's lock held while each tag is cloned into the
      // copy.
      foreach (var j in Jobs)
      {
        another.AddJob(j.Clone() as JobViewItemTag);
      }

      return another;
    }
  }
}
