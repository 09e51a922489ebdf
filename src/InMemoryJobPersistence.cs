/*
 * Keeps current job items in a concurrent dictionary keyed by item id, so the data lasts only as
 * long as the object. Marking an item completed just deletes it, so no completed history is kept.
 * Init ignores its location argument.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    internal class InMemoryJobPersistence : IJobPersistence
    {
        public event System.EventHandler<JobItemAddedArgs>
            JobItemAdded;


        public JobItem GetJobItem(string itemId)
        {
            return _storage.TryGetValue(itemId, out var jobItem) ? jobItem : null;
        }


        public WorkItemBase GetJobWorkItem(string itemId)
        {
            return _storage.TryGetValue(itemId, out var jobItem) ? jobItem.WorkItem : null;
        }


        public void AddJobItem(JobItem jobItem)
        {
            // TryAdd leaves an existing entry with the same id untouched and reports nothing.
            _storage.TryAdd(jobItem.Id, jobItem);
        }


        public void UpdateJobItem(JobItem jobItem)
        {
            // Only ids already present are replaced. An unknown id is ignored rather than added.
            if (_storage.ContainsKey(jobItem.Id))
            {
                _storage[jobItem.Id] = jobItem;
            }
        }


        public void DeleteCurrentJobItem(string itemId)
        {
            if (_storage.ContainsKey(itemId))
            {
                _storage.TryRemove(itemId, out JobItem _);
            }
        }


        public void DeleteAllCurrentJobItems()
        {
            _storage.Clear();
        }


        public void AddToCompleted(string itemId)
        {
            // Completion is handled the same as deletion here.
            DeleteCurrentJobItem(itemId);
        }


        public IEnumerable<JobItem> GetCurrentJobItems()
        {
            return _storage.Values;
        }


        public IEnumerable<JobItem> GetCompletedJobItems()
        {
            return null;
        }


        public void Init(string queueDataLocation)
        {
        }

        private readonly ConcurrentDictionary<string, JobItem> _storage =
            new ConcurrentDictionary<string, JobItem>();
    }
}
