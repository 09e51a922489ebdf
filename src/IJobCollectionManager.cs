using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    /// <summary>
    /// Represents a queue manager.
    /// </summary>
    internal interface IJobCollectionManager
    {
        /// <summary>
        /// Gets the current jobs in the queue.
        /// </summary>
        ReadOnlyObservableCollection<JobItem> CurrentJobs { get; }

        /// <summary>
        /// Adds a job to the queue.
        /// </summary>
        /// <param name="experiment">The job to be added.</param>
        /// <param name="priority">The priority for the new job.</param>
        /// <returns>The job added to the queue.</returns>
        JobItem AddJob(WorkItemBase experiment, JobPriority priority);

        /// <summary>
        /// Gets the completed jobs.
        /// </summary>
        /// <returns>The completed jobs.</returns>
        IEnumerable<JobItem> GetCompletedJobs();

        /// <summary>
        /// Deletes a job from the queue.
        /// </summary>
        /// <param name="jobId">The ID of the job to be deleted from the queue.</param>
        void Delete(string jobId);

        /// <summary>
        /// Sets the priority of a job in the queue.
        /// </summary>
        /// <param name="jobId">The job to be changed.</param>
        /// <param name="priority">The new priority.</param>
        void SetPriority(string jobId, JobPriority priority);

        /// <summary>
        /// Set the status of a job in the queue.
        /// </summary>
        /// <param name="jobId">The job to be changed</param>
        /// <param name="status">The new status</param>
        /// <param name="completionTime">The completion time (if the new status is Completion)</param>
        /// <param name="message">The additional (usually error) message</param>
        void SetStatus(string jobId, JobItemStatus status, DateTime? completionTime, string message = null);

        /// <summary>
        /// Clears the queue.
        /// </summary>
        void Clear();

        /// <summary>
        /// Transform an existing WorkItemHeader into a WorkItem
        /// </summary>
        /// <param name="jobItem">Significant job information</param>
        void LoadJobWorkItem(JobItem jobItem);

        /// <summary>
        /// Initializes the job engine.
        /// </summary>
        /// <param name="collectionDataLocation">The location the data files will be written to.</param>
        /// <param name="orderExpression">The queue data order by query.</param>
        /// <param name="abortExpression">The queue data abort query.</param>
        void Init(string collectionDataLocation, Expression<Func<IEnumerable<JobItem>,IEnumerable<JobItem>>> orderExpression = null, Expression<Func<IEnumerable<JobItem>,IEnumerable<JobItem>>> abortExpression = null);
    }
}
