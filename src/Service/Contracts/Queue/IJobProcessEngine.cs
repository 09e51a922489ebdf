using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// Runs the jobs of the queue through their executors.
    /// </summary>
    public interface IJobProcessEngine
    {
        event EventHandler<JobStatusChangedEventArgs> StatusChangedEvent;

        event EventHandler<ProgressChangedEventArgs> ProgressChangedEvent;

        event EventHandler<JobItemCollectionChangedEventArgs> JobItemCollectionChanged;

        /// <summary>
        /// Loads the queue; call it before any other member.
        /// </summary>
        void Init();

        void SetConcurrency(int numberOfConcurrentTasks);

        bool CheckIsReady();

        JobItem Submit(WorkItemBase workItem);

        JobItem Submit(WorkItemBase workItem, JobPriority priority);

        /// <summary>
        /// Cancels the running jobs.
        /// </summary>
        void Stop();

        void Resume();

        /// <summary>
        /// Cancels a running job or deletes a waiting one; false for an unknown id.
        /// </summary>
        bool Cancel(string jobId);

        /// <summary>
        /// Deletes a job that is not running; a running one throws.
        /// </summary>
        void Delete(string jobId);

        void SetPriority(string jobId, JobPriority priority);

        void Clear();

        ReadOnlyObservableCollection<JobItem> CurrentJobs { get; }

        IEnumerable<JobItem> GetCompletedJobs();

        /// <summary>
        /// True while jobs are running or waiting.
        /// </summary>
        bool CheckIsRunning();

        /// <summary>
        /// True while running jobs are being stopped.
        /// </summary>
        bool CheckIsStopping();
    }
}
