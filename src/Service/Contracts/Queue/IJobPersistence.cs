/*
 * Storage contract for the job queue: jobs are read, added, updated and deleted by id, moved to a
 * completed list, and the store is pointed at a data location by Init.
 */
using System;
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// Stores the jobs of the queue.
    /// </summary>
    public interface IJobPersistence
    {
        event EventHandler<JobItemAddedArgs> JobItemAdded;

        JobItem GetJobItem(string itemId);

        WorkItemBase GetJobWorkItem(string itemId);

        void AddJobItem(JobItem jobItem);

        void UpdateJobItem(JobItem jobItem);

        void DeleteCurrentJobItem(string itemId);

        void DeleteAllCurrentJobItems();

        /// <summary>
        /// Takes the id, not the job, so the stored job is looked up by id.
        /// </summary>
        void AddToCompleted(string itemId);

        IEnumerable<JobItem> GetCurrentJobItems();

        IEnumerable<JobItem> GetCompletedJobItems();

        void Init(string queueDataLocation);
    }
}
