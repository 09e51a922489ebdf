/*
 * Tests the ordering, error and loading rules of the queue. Engine-level cases go through Host;
 * the loading cases build a JobCollectionManager or an ExternalTriggerJobProcessEngine over an
 * InMemoryJobPersistence filled by Stored. The asserts compare JobItem instances, and JobItem does
 * not override Equals, so they pass only if the manager and the engine hand back the very
 * instances that were stored.
 */
using System;
using System.Linq;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Queue.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SubmitOrdersByPriorityThenSubmitTimeBehindExecutingJobs()
        {
            using (var host = new Host())
            {
                var executing = host.Submit("gate", JobPriority.Low);
                // Fired before the others are submitted, so it is executing and stays at the head.
                host.Fire(executing.Id);
                var older = host.Submit("gate");
                var high = host.Submit("gate", JobPriority.High);
                // Makes newer's submit time later than older's, so both Normal jobs order by time
                // and not by chance.
                Thread.Sleep(5); // a later submit time than the older job's
                var newer = host.Submit("gate");

                Assert.Equal(new[] {executing.Id, high.Id, older.Id, newer.Id}, host.Engine.CurrentJobs.Select(j => j.Id));
                // The positions at insertion: executing 0 in an empty queue, older 1 behind it,
                // high 1 ahead of older, newer 3 after older.
                Assert.Equal(new[] {0, 1, 1, 3},
                    host.Changes.Where(c => c.Operation == ChangeOperation.ADD).Select(c => c.Position).ToArray());
            }
        }

        [Fact]
        public void FailingExecutorAndMissingExecutorEndInError()
        {
            using (var host = new Host())
            {
                var failing = host.Submit("fail");
                // "none" has no executor registered, so resolving it throws.
                var unknown = host.Submit("none");
                host.Fire(failing.Id);
                host.Fire(unknown.Id);

                Assert.True(Host.Until(() => host.Engine.CurrentJobs.Count == 0));
                var failed = host.Statuses.First(s => s.Id == failing.Id && s.Status == JobItemStatus.ERROR);
                Assert.Contains("boom", failed.Message);
                var missing = host.Statuses.First(s => s.Id == unknown.Id && s.Status == JobItemStatus.ERROR);
                // The error message is expected to name the type that had no executor.
                Assert.Contains("none", missing.Message);
            }
        }

        [Fact]
        public void InitAbortsJobsLeftRunningAndKeepsTheRestInOrder()
        {
            var persistence = new InMemoryJobPersistence();
            // Stored as Executing and PausePending, as if a run had ended mid-job; both are High
            // so ordering cannot explain their absence.
            var executing = Stored(persistence, JobItemStatus.Executing, JobPriority.High);
            var pausePending = Stored(persistence, JobItemStatus.PausePending, JobPriority.High);
            var low = Stored(persistence, JobItemStatus.Waiting, JobPriority.Low);
            var normal = Stored(persistence, JobItemStatus.Waiting, JobPriority.Normal);
            var manager = new JobCollectionManager(persistence, NullLoggerFactory.Instance);

            // The ordering puts Normal before Low among the jobs that survive loading.
            manager.Init("unused", jobs => jobs.OrderByDescending(j => j.Priority));

            Assert.Equal(new[] {normal, low}, manager.CurrentJobs);
            Assert.Equal(JobItemStatus.Aborted, executing.Status);
            Assert.Equal(JobItemStatus.Aborted, pausePending.Status);
            // The two aborted jobs are no longer among the store's current jobs.
            Assert.Equal(2, persistence.GetCurrentJobItems().Count());

            // The engine's Init keeps stored waiting jobs and aborts only the jobs left running.
            var stored = new InMemoryJobPersistence();
            var left = Stored(stored, JobItemStatus.Executing, JobPriority.Normal);
            var waiting = Stored(stored, JobItemStatus.Waiting, JobPriority.Normal);
            var engine = new ExternalTriggerJobProcessEngine(new JobCollectionManager(stored, NullLoggerFactory.Instance),
                null, NullLoggerFactory.Instance);
            // The engine's own Init, with no custom ordering.
            engine.Init();
            Assert.Equal(new[] {waiting}, engine.CurrentJobs);
            Assert.Equal(JobItemStatus.Aborted, left.Status);
        }

        [Fact]
        public void OnlyACompletedStatePausedIncludedTakesAJobOutOfTheQueue()
        {
            var manager = new JobCollectionManager(new InMemoryJobPersistence(), NullLoggerFactory.Instance);
            manager.Init("unused");
            var paused = manager.AddJob(new DefaultWorkItem(), JobPriority.Normal);
            var executing = manager.AddJob(new DefaultWorkItem(), JobPriority.Normal);

            // Paused with a completion time takes the job out of the queue, while Executing with
            // none leaves it in.
            manager.SetStatus(paused.Id, JobItemStatus.Paused, DateTime.Now);
            manager.SetStatus(executing.Id, JobItemStatus.Executing, null);

            Assert.Equal(new[] {executing}, manager.CurrentJobs);
        }

        /// <summary>
        /// Sets the status before storing, so the loading code sees it.
        /// </summary>
        private static JobItem Stored(InMemoryJobPersistence persistence, JobItemStatus status, JobPriority priority)
        {
            var jobItem = new JobItem(new DefaultWorkItem()) {Priority = priority};
            jobItem.SetItemStatus(status, null);
            persistence.AddJobItem(jobItem);
            return jobItem;
        }
    }
}
