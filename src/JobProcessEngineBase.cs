using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Common.Models;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    /// <summary>
    /// Base class for the Job Process Engines of a queue.
    /// Handles the job processing and job state change logics.
    /// </summary>
    internal abstract class JobProcessEngineBase : DisposableObject, IJobProcessEngine
    {
        /// <summary>
        /// With a limit of 1, ScheduleJobs starts a new job only after the running one has left
        /// CancellationTokenDictionary.
        /// </summary>
        private const Int32 DefaultMaxConcurrentTasks = 1;
        private Int32 _maxConcurrentTasks = DefaultMaxConcurrentTasks; // Use one concurrency by default

        /// <summary>
        /// Handles the job trigger.
        /// </summary>
        /// <param name="data">Trigger data.</param>
        protected abstract void Triggered(Object data);

        /// <summary>
        /// Gets the job manager.
        /// </summary>
        protected IJobCollectionManager JobCollectionManager { get; }

        /// <summary>
        /// Gets the job executor factory.
        /// </summary>
        protected IJobExecutorFactory JobExecutorFactory { get; }

        /// <summary>
        /// Gets a dictionary of running job id to cancellation token source.
        /// </summary>
        protected IDictionary<String, CancellationTokenSource> CancellationTokenDictionary { get; }

        /// <summary>
        /// The logger.
        /// </summary>
        protected ILogger Logger { get; }

        public event EventHandler<JobStatusChangedEventArgs> StatusChangedEvent;

        public event EventHandler<ProgressChangedEventArgs> ProgressChangedEvent;

        public event EventHandler<JobItemCollectionChangedEventArgs> JobItemCollectionChanged;

        public JobProcessEngineBase(IJobCollectionManager jobCollectionManager, IJobExecutorFactory jobExecutorFactory,
            ILoggerFactory loggerFactory)
        {
            Logger = loggerFactory.CreateLogger<JobProcessEngineBase>();
            JobCollectionManager = jobCollectionManager;
            JobExecutorFactory = jobExecutorFactory;
            CancellationTokenDictionary = new ConcurrentDictionary<String, CancellationTokenSource>();
        }

        /// <inheritdoc />
        public virtual void Init()
        {
            ((INotifyCollectionChanged)JobCollectionManager.CurrentJobs).CollectionChanged += JobCollectionChanged;
        }

        /// <summary>
        /// Sets the number of concurrent tasks
        /// </summary>
        /// <param name="numberOfConcurrentTasks"></param>
        public void SetConcurrency(Int32 numberOfConcurrentTasks)
        {
            // The value is not checked. Zero or a negative number means ScheduleJobs never starts
            // a job, because the dictionary count is never below it.
            _maxConcurrentTasks = numberOfConcurrentTasks;
        }

        /// <inheritdoc />
        public virtual Boolean CheckIsReady()
        {
            // Does nothing by default. Just return true.
            return true;
        }

        /// <inheritdoc />
        public JobItem Submit(WorkItemBase workItem)
        {
            return Submit(workItem, JobPriority.Normal);
        }

        /// <inheritdoc />
        public JobItem Submit(WorkItemBase workItem, JobPriority priority)
        {
            try
            {
                var jobItem = JobCollectionManager.AddJob(workItem, priority);
                Logger.LogInformation("Job {0} submitted", jobItem.Id);
                return jobItem;
            }
            catch (Exception e)
            {
                // Every failure from AddJob is rethrown as ApplicationException, with the original
                // kept as the inner exception.
                var exception = new ApplicationException("Job submission error : " + e.Message, e);
                Logger.LogError(exception, nameof(Submit));
                throw exception;
            }
        }

        /// <inheritdoc />
        public virtual void Stop()
        {
            // The running items are copied first: a cancelled job can leave CurrentJobs while this
            // loop runs. Its status is checked again because it can change meanwhile.
            var runningItems = CurrentJobs.Where(j => j.Status == JobItemStatus.RUNNING).ToList();
            foreach (var runningItem in runningItems)
            {
                if (runningItem.Status == JobItemStatus.RUNNING && CancellationTokenDictionary.TryGetValue(runningItem.Id, out var cancellationTokenSource))
                {
                    // Cancel the running tasks.
                    Logger.LogWarning("Job {0} is cancelled", runningItem.Id);
                    // CANCELLING is set before Cancel so that CheckIsStopping reports true while
                    // the executor is winding down.
                    SetItemStatus(runningItem, JobItemStatus.CANCELLING);
                    cancellationTokenSource.Cancel();
                }
            }
        }

        /// <inheritdoc />
        public virtual void Resume()
        {
            // Does nothing by default. Child classes should override this if they need to do something when resuming.
        }

        /// <inheritdoc />
        public Boolean Cancel(String jobId)
        {
            var job = CurrentJobs.SingleOrDefault(j => j.Id == jobId);
            if (job is null)
                return false;

            // Only running jobs have an entry in the dictionary. A job without one is removed from
            // the queue instead of being cancelled.
            var isRunning = CancellationTokenDictionary.TryGetValue(jobId, out var cancellationTokenSource);

            if (isRunning)
            {
                cancellationTokenSource.Cancel();
                // The status is set to CANCELLED at once. RunAJob later sets the final status
                // again when the executor returns.
                job.SetItemStatus(JobItemStatus.CANCELLED, null);
            }
            else
            {
                Delete(jobId);
            }

            return true;
        }

        /// <inheritdoc />
        public void Delete(string jobId)
        {
            try
            {
                // A job with a token source is still running, so it is rejected here. Callers that
                // need to stop a running job go through Cancel.
                if (CancellationTokenDictionary.ContainsKey(jobId))
                {
                    var exception = new Exception("Cannot delete a running job item");
                    Logger.LogError(exception, nameof(Delete));
                    throw exception;
                }
                JobCollectionManager.Delete(jobId);
                Logger.LogInformation("Job {0} deleted", jobId);
            }
            catch (Exception e)
            {
                // The rejection above is caught here too, so every failure reaches the caller
                // wrapped twice, with the job id in the message.
                var message = "Job " + jobId + " deletion error : " + e.Message;
                var exception = new Exception(message, e);
                Logger.LogError(exception, nameof(Delete));
                throw exception;
            }
        }

        /// <inheritdoc />
        public void SetPriority(String jobId, JobPriority priority)
        {
            try
            {
                JobCollectionManager.SetPriority(jobId, priority);
            }
            catch (Exception e)
            {
                var message = "Set job " + jobId + " priority error : " + e.Message + " ";
                var exception = new Exception(message, e);
                Logger.LogError(exception, nameof(SetPriority));
                throw exception;
            }
        }

        /// <inheritdoc />
        public virtual void Clear()
        {
            try
            {
                JobCollectionManager.Clear();
            }
            catch (Exception e)
            {
                var message = "Clear jobs error : " + e.Message;
                var exception = new Exception(message, e);
                Logger.LogError(exception, nameof(Clear));
                throw exception;
            }
        }

        /// <inheritdoc />
        public ReadOnlyObservableCollection<JobItem> CurrentJobs => JobCollectionManager.CurrentJobs;

        /// <inheritdoc />
        public IEnumerable<JobItem> GetCompletedJobs()
        {
            return JobCollectionManager.GetCompletedJobs();
        }

        /// <inheritdoc />
        public Boolean CheckIsRunning()
        {
            // Returns true if jobs are running or if jobs are waiting to be run
            return CancellationTokenDictionary.Count > 0 || CurrentJobs.Any(j => j.Status == JobItemStatus.READY);
        }

        /// <summary>
        /// True while any job sits in CANCELLING, which only Stop sets.
        /// </summary>
        public bool CheckIsStopping()
        {
            return CurrentJobs.Any(j => j.Status == JobItemStatus.CANCELLING);
        }

        /// <summary>
        /// Runs a job and updates its status.
        /// </summary>
        /// <param name="item">The job to run.</param>
        private async void RunAJob(JobItem item)
        {
            try
            {
                Logger.LogInformation("Processing job {0}", item.Id);

                // RUNNING is set before the token source is added. Until then the job counts
                // neither as READY nor as running for CheckIsRunning.
                SetItemStatus(item, JobItemStatus.RUNNING);

                var progress = new Progress<ProgressChangedEventArgs>(OnProgress);

                var cancellationTokenSource = new CancellationTokenSource();

                // The entry is added before the first await, so ScheduleJobs sees the higher count
                // on the next pass of its loop. Add throws if the id is already present.
                CancellationTokenDictionary.Add(item.Id, cancellationTokenSource);

                // Get the job executor.
                string results = null;

                // Begin processing.
                try
                {
                    Owned<IJobExecutor> container = null;
                    IJobExecutor executor = null;

                    Task<string> task = null;
                    try
                    {
                        if (JobExecutorFactory != null)
                        {
                            // The executor is resolved as Owned, so its lifetime scope is disposed
                            // in the finally below once the job ends.
                            container = JobExecutorFactory.GetExecutor(item.WorkItem.WorkItemType);
                            executor = container.Value;
                            // This is the long running code
                            task = executor.Process(item, cancellationTokenSource.Token, progress);
                            results = await task;
                        }
                        else
                        {
                            var exception = new Exception("Job " + item.Id + " error : Cannot find job executor factory for " + item.WorkItem.WorkItemType);
                            Logger.LogError(exception, nameof(RunAJob));
                            SetItemStatus(item, JobItemStatus.ERROR, exception.Message);
                        }
                    }
                    catch (OperationCanceledException oce)
                    {
                        // Only a token that is actually cancelled counts as a cancel. Any other
                        // OperationCanceledException is reported as an error.
                        if (oce.CancellationToken.IsCancellationRequested)
                        {
                            Logger.LogWarning("Job {0} Cancelled", item.Id);
                            SetItemStatus(item, JobItemStatus.CANCELLED, "Job cancelled");
                        }
                        else
                        {
                            var message = $"Job {item.Id} error : " + oce.Message;
                            var exception = new Exception(message, oce);
                            Logger.LogError(exception, nameof(RunAJob));
                            SetItemStatus(item, JobItemStatus.ERROR, message);
                        }
                    }
                    catch (AggregateException ae)
                    {
                        // There were exceptions in the processing. Report the error.
                        var message = "Job " + item.Id + " error : " + ae.Message;
                        var exception = new Exception(message,ae.Flatten());
                        Logger.LogError(new Exception(message,exception), nameof(RunAJob));
                        SetItemStatus(item, JobItemStatus.ERROR, message);
                    }
                    catch (Exception e)
                    {
                        var message = "Job " + item.Id + " error : " + e.Message;
                        var exception = new Exception(message, e);
                        Logger.LogError(exception, nameof(RunAJob));
                        SetItemStatus(item, JobItemStatus.ERROR, message);
                    }
                    finally
                    {
                        // The executor scope is released on every path, including failures.
                        container?.Dispose();
                    }

                    // This runs after the await has already finished, so the task status here only
                    // confirms the outcome. An outcome that threw has already been recorded by one
                    // of the catch blocks above.
                    if (task != null)
                    {
                        if (task.Status == TaskStatus.Faulted)
                        {
                            // There were exceptions in the processing. Report the error.
                            var taskMessage = task.Exception != null ? task.Exception.Message : "Task Faulted";
                            var message = "Job " + item.Id + " Error : " + taskMessage;
                            var exception = new Exception(message);
                            Logger.LogError(exception, nameof(RunAJob));
                            SetItemStatus(item, JobItemStatus.ERROR, exception.Message);
                        }
                        else if (task.Status == TaskStatus.Canceled)
                        {
                            Logger.LogWarning("Job {0} Cancelled", item.Id);
                            SetItemStatus(item, JobItemStatus.CANCELLED, "Job cancelled");
                        }
                        else if (cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            Logger.LogInformation("Job {0} Cancelled", item.Id);
                            SetItemStatus(item, JobItemStatus.CANCELLED, "Job cancelled");
                        }
                        else
                        {
                            // No error. Job done.
                            Logger.LogInformation("Job {0} Completed", item.Id);
                            SetItemStatus(item, JobItemStatus.FINISHED, results);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Error in processing
                    var message = "Job " + item.Id + " Error : " + e.Message;
                    Logger.LogError(e, nameof(RunAJob));
                    SetItemStatus(item, JobItemStatus.ERROR, message);
                }
            }
            finally
            {
                // Reset collection if all the jobs are processed
                if (CurrentJobs.Count == 0)
                {
                    JobCollectionManager.Clear();
                }

                // Remove the cancellation token source
                if (CancellationTokenDictionary.TryGetValue(item.Id, out var cancellationTokenSource))
                {
                    cancellationTokenSource.Dispose();
                    CancellationTokenDictionary.Remove(item.Id);
                }
            }
        }

        /// <summary>
        /// Schedule a given job for processing
        /// </summary>
        /// <param name="jobId">The job to process</param>
        protected void ScheduleJob(String jobId)
        {
            // Only a READY job with this id is started. Any other state is ignored without an
            // error.
            var job = CurrentJobs.FirstOrDefault(j => j.Status == JobItemStatus.READY && j.Id == jobId);

            if (job is null)
                return;

            JobCollectionManager.LoadJobWorkItem(job);

            // A job whose work item cannot be loaded stays READY and is skipped.
            if (job.WorkItem is null)
                return;

            RunAJob(job);
        }

        /// <summary>
        /// Schedules a job for processing in the queue.
        /// The number of jobs scheduled is specified by the concurrency set in <see cref="SetConcurrency"/> (default is 1).
        /// If the number of already scheduled jobs (CancellationTokenDictionary.Count) is at least equal to the concurrency, no jobs scheduled
        /// </summary>
        protected void ScheduleJobs()
        {
            while (CancellationTokenDictionary.Count < _maxConcurrentTasks)
            {
                // FirstOrDefault follows the order of CurrentJobs, which is the order given to
                // JobCollectionManager.Init, so the highest priority goes first.
                var jobItem = CurrentJobs.FirstOrDefault(j => j.Status == JobItemStatus.READY);

                if (jobItem is null)
                    return;

                JobCollectionManager.LoadJobWorkItem(jobItem);

                // The loop stops here instead of moving on. The same unloadable READY job would
                // otherwise be picked again forever.
                if (jobItem.WorkItem is null)
                    return;

                RunAJob(jobItem);
            }
        }

        /// <summary>
        /// Sets the status of a job.
        /// </summary>
        /// <param name="item">The job to set the status.</param>
        /// <param name="status">New status.</param>
        /// <param name="message">Job progress message.</param>
        protected void SetItemStatus(JobItem item, JobItemStatus status, String message = null)
        {
            try
            {
                DateTime? completionTime = null;
                
                // Terminal states get a completion time. RUNNING and CANCELLING keep it null.
                if (status == JobItemStatus.CANCELLED
                    || status == JobItemStatus.ERROR
                    || status == JobItemStatus.FINISHED
                    || status == JobItemStatus.READ)
                    completionTime = DateTime.Now;

                JobCollectionManager.SetStatus(item.Id, status, completionTime, message);
            }
            catch (Exception e)
            {
                var errorMessage = "Job " + item.Id + " error : " + e.Message;
                var exception = new Exception(errorMessage, e);
                Logger.LogError(exception, nameof(SetItemStatus));
            }
            // The event is raised even if SetStatus failed. The args read the item's current
            // values, which may be its old status.
            var args = new JobStatusChangedEventArgs(item.Id, item.Status, item.CompletionTime, message);
            StatusChangedEvent?.Invoke(this,args);
        }

        /// <summary>
        /// Handles the job collection changed event.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void JobCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only single-item Add and Remove are forwarded. Replace, Move and Reset raise no
            // event.
            if (JobItemCollectionChanged != null)
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        var addArgs = new JobItemCollectionChangedEventArgs
                            { JobItem = (JobItemHeader)e.NewItems[0], Operation = ChangeOperation.ADD, Position = e.NewStartingIndex };
                        JobItemCollectionChanged.Invoke(this, addArgs);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        var removeArgs = new JobItemCollectionChangedEventArgs
                            { JobItem = (JobItemHeader)e.OldItems[0], Operation = ChangeOperation.REMOVE, Position = e.OldStartingIndex };
                        JobItemCollectionChanged.Invoke(this, removeArgs);
                        break;
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Move:
                    case NotifyCollectionChangedAction.Reset:
                        break;
                    default:
                        throw new InvalidOperationException("Unexpected operation -- " + e.Action);
                }
        }

        /// <summary>
        /// Handles the progress event of running job.
        /// </summary>
        /// <param name="argument">Event argument.</param>
        private void OnProgress(ProgressChangedEventArgs argument)
        {
            // The handlers run asynchronously on a pool task, which, unlike the delegate's
            // BeginInvoke, works with any number of handlers and on every runtime.
            Task.Run(() => ProgressChangedEvent?.Invoke(this, argument));
        }

        protected override void Dispose(bool disposing)
        {
            // The engine detaches from the queue and disposes the shared collection manager, even
            // though that manager is a container singleton.
            if (JobCollectionManager?.CurrentJobs is INotifyCollectionChanged collection)
                collection.CollectionChanged -= JobCollectionChanged;
            if (JobCollectionManager is IDisposable d)
                d.Dispose();
        }
    }
}
