/*
 * Keeps the ordered, observable in-memory queue of current jobs and mirrors its changes to an
 * IJobPersistence store. Init must run first, because it creates the collection behind CurrentJobs
 * and every lookup goes through that view. Init loads persisted items, applies an optional
 * ordering and aborts items left running. AddJob and SetPriority place items by priority and
 * submit time. SetStatus writes status through to the store. Once an item reaches a finished state
 * it is marked completed in the store, removed from the queue and disposed. Store failures are
 * logged and rethrown wrapped with the job id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    internal class JobCollectionManager : DisposableObject, IJobCollectionManager
    {
        public JobCollectionManager(IJobPersistence persistence, ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<JobCollectionManager>();
            _persistence = persistence;
        }


        public void Init(string collectionDataLocation, Expression<Func<IEnumerable<JobItem>, IEnumerable<JobItem>>> orderExpression = null, Expression<Func<IEnumerable<JobItem>, IEnumerable<JobItem>>> abortExpression = null)
        {
            _persistence.Init(collectionDataLocation);
            var jobItems = _persistence.GetCurrentJobItems();
            // A null or empty result from the store yields an empty queue.
            if (jobItems != null && jobItems.Any())
            {
                var rebuiltJobItems = RebuildQueue(jobItems, orderExpression);
                _collection = new ObservableCollection<JobItem>(rebuiltJobItems);
            }
            else
            {
                _collection = new ObservableCollection<JobItem>();
            }

            _readOnlyCollection = new ReadOnlyObservableCollection<JobItem>(_collection);
            // This must follow creation of the read-only view, because aborting goes through
            // SetStatus, which finds items via CurrentJobs.
            AbortOldTasks(_collection, abortExpression);
        }


        public void Delete(string jobId)
        {
            // The lookup by id is linear over the queue. Ids not in the queue are ignored, even if
            // they are still persisted.
            var jobItem =
                CurrentJobs
                    .FirstOrDefault(
                        q =>
                            q.Id == jobId);
            if (jobItem != null)
            {
                // The item leaves the queue before the store is touched. If the store throws, it
                // stays out of the queue and is not disposed.
                _collection.Remove(jobItem);
                if (_persistence != null)
                {
                    try
                    {
                        _persistence.DeleteCurrentJobItem(jobId);
                    }
                    catch (Exception exception)
                    {
                        var e = new Exception(
                            $@"StringResources.QueueExperimentManager.DeleteJobError_Message : {jobId}, {exception.Message}",
                            exception);
                        _logger.LogError(e, nameof(Delete));
                        throw e;
                    }
                }

                jobItem.Dispose();
            }
        }


        public void SetStatus(string jobId, JobItemStatus status, DateTime? completionTime, string message = null)
        {
            var jobItem =
                CurrentJobs
                    .FirstOrDefault(
                        q =>
                            q.Id == jobId);
            if (jobItem != null)
            {
                // A null completion time keeps whatever time the item already had.
                if (completionTime.HasValue)
                {
                    jobItem.CompletionTime = completionTime.Value;
                }

                jobItem.SetItemStatus(status, message);
                if (_persistence != null)
                {
                    try
                    {
                        _persistence.UpdateJobItem(jobItem);
                        // Aborted, Error, Completed and Paused all count as finished. A paused
                        // item therefore also leaves the queue and is disposed.
                        if (IsCompleted(jobItem))
                        {
                            _persistence.AddToCompleted(jobItem.Id);
                        }
                    }
                    catch (Exception exception)
                    {
                        var errorMessage =
                            $@"StringResources.QueueExperimentManager.SetJobStatusError_Message {jobItem.Id}, {exception.Message}";
                        var e = new Exception(errorMessage, exception);
                        _logger.LogError(e, nameof(SetStatus));
                        throw e;
                    }
                }

                // A finished item leaves the queue even when no store is set. If the store threw
                // above, the rethrow happened first and the item stays queued.
                if (IsCompleted(jobItem))
                {
                    _collection.Remove(jobItem);
                    jobItem.Dispose();
                }
            }
        }


        public void SetPriority(string jobId, JobPriority priority)
        {
            var jobItem =
                CurrentJobs
                    .FirstOrDefault(
                        q =>
                            q.Id == jobId);
            // Only Waiting items can be re-prioritized. Any other item, or an unknown id, is
            // ignored.
            if ((jobItem != null) && (jobItem.Status == JobItemStatus.Waiting))
            {
                jobItem.Priority = priority;
                // Removing and reinserting re-sorts the item under its new priority. SubmitTime is
                // unchanged, so its order among equal-priority peers still follows submission.
                _collection.Remove(jobItem);
                AddJobItemToQueue(jobItem);
                if (_persistence != null)
                {
                    try
                    {
                        _persistence.UpdateJobItem(jobItem);
                    }
                    catch (Exception exception)
                    {
                        var errorMessage =
                            $@"StringResources.QueueExperimentManager.SetJobPriorityError_Message : {jobItem.Id}, {exception.Message}";
                        var e = new Exception(errorMessage, exception);
                        _logger.LogError(e, nameof(SetPriority));
                        throw e;
                    }
                }
            }
        }


        public void Clear()
        {
            _collection.Clear();
            var now = DateTime.Now;
            // The queue is always emptied, but the store is wiped at most once per minute. The
            // timer starts when the manager is constructed. With construction at 0 s, a Clear at
            // 30 s leaves the stored items in place, while a Clear at 70 s wipes them and restarts
            // the timer.
            if (now.Subtract(_lastPersistenceClear) > TimeSpan.FromMinutes(1))
            {
                _lastPersistenceClear = now;
                _persistence.DeleteAllCurrentJobItems();
            }
        }


        public ReadOnlyObservableCollection<JobItem> CurrentJobs =>
            _readOnlyCollection;


        public IEnumerable<JobItem> GetCompletedJobs()
        {
            return _persistence.GetCompletedJobItems();
        }


        public JobItem AddJob(WorkItemBase workItem, JobPriority priority)
        {
            // SubmitTime is taken at this moment, so later jobs of equal priority queue behind
            // this one.
            var jobItem = new JobItem(workItem) {Priority = priority, SubmitTime = DateTime.Now};
            jobItem.SetItemStatus(JobItemStatus.Waiting, null);
            if (_persistence != null)
            {
                try
                {
                    // The item is stored before it is queued, so a store failure means it never
                    // enters the queue.
                    _persistence.AddJobItem(jobItem);
                }
                catch (Exception exception)
                {
                    var message =
                        $@"StringResources.QueueExperimentManager.AddJobForExperimentError_Message : {workItem.WorkItemType} {exception.Message}";
                    var e = new Exception(message, exception);
                    _logger.LogError(e, nameof(AddJob));
                    throw e;
                }
            }

            AddJobItemToQueue(jobItem);
            return jobItem;
        }


        private IEnumerable<JobItem> RebuildQueue(IEnumerable<JobItem> jobItems,
            Expression<Func<IEnumerable<JobItem>, IEnumerable<JobItem>>> expression)
        {
            var result = new List<JobItem>();
            IEnumerable<JobItem> items;
            if (expression != null)
            {
                // The expression is compiled on each call. Its result becomes the queue order as
                // is, without the priority placement that AddJobItemToQueue applies.
                var func = expression.Compile();
                items = func(jobItems);
            }
            else
            {
                items = jobItems;
            }

            result.AddRange(items);
            return result;
        }


        private void AbortOldTasks(IEnumerable<JobItem> jobItems,
            Expression<Func<IEnumerable<JobItem>, IEnumerable<JobItem>>> abortExpression)
        {
            IEnumerable<JobItem> items;
            if (abortExpression != null)
            {
                var func = abortExpression.Compile();
                // ToList materializes the selection first, because SetStatus removes finished
                // items from the same collection that is being scanned.
                items = func(jobItems).ToList();
            }
            else
            {
                items = jobItems.Where(j => j.Status == JobItemStatus.Executing ||
                                            j.Status == JobItemStatus.PausePending).ToList();
            }

            foreach (var jobItem in items)
            {
                // Aborted is a finished state, so each item is also marked completed in the store,
                // removed from the queue and disposed.
                SetStatus(jobItem.Id, JobItemStatus.Aborted, DateTime.Now);
                _logger.LogWarning(@"======================================================");
                _logger.LogWarning(@"Job {0} aborted", jobItem.Id);
                _logger.LogWarning(@"======================================================");
            }
        }


        private void AddJobItemToQueue(JobItem jobItem)
        {
            // The scan starts at the front, skips executing items, and inserts before the first
            // item with lower priority, or equal priority submitted no earlier; otherwise the item
            // is appended. Example: queue [A executing, B priority 2 at t1, C priority 1 at t2]
            // and new D priority 2 at t3. A is skipped, B is equal and earlier, and C is lower, so
            // D goes to index 2, giving [A, B, D, C].
            if (_collection.Count > 0)
            {
                var inserted = false;
                for (var current = 0; current < _collection.Count; current++)
                {
                    var c = _collection[current];
                    if (c.Status == JobItemStatus.Executing)
                    {
                        continue;
                    }

                    if (c.Priority > jobItem.Priority)
                    {
                        continue;
                    }

                    // An equal SubmitTime fails this test, so the new item goes ahead of that
                    // peer.
                    if ((c.Priority == jobItem.Priority) && (c.SubmitTime < jobItem.SubmitTime))
                    {
                        continue;
                    }

                    _collection.Insert(current, jobItem);
                    inserted = true;
                    break;
                }

                if (!inserted)
                {
                    _collection.Add(jobItem);
                }
            }
            else
            {
                _collection.Add(jobItem);
            }
        }


        private bool IsCompleted(JobItemHeader jobItem)
        {
            if ((jobItem.Status == JobItemStatus.Aborted) || (jobItem.Status == JobItemStatus.Error) ||
                (jobItem.Status == JobItemStatus.Completed) || (jobItem.Status == JobItemStatus.Paused))
            {
                return true;
            }

            return false;
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            (_persistence as IDisposable)?.Dispose();
        }


        public void LoadJobWorkItem(JobItem jobItem)
        {
            // The work item is fetched from the store only when it is not already set. A null
            // result from the store leaves it null.
            if ((jobItem.WorkItem == null) && (_persistence != null))
            {
                jobItem.WorkItem = _persistence.GetJobWorkItem(jobItem.Id);
            }
        }


        private readonly IJobPersistence _persistence;
        private ObservableCollection<JobItem> _collection;
        private readonly ILogger _logger;
        private DateTime _lastPersistenceClear = DateTime.Now;

        private ReadOnlyObservableCollection<JobItem>
            _readOnlyCollection;
    }
}
