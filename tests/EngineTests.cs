/*
 * Tests the engine end to end through Host, where a submitted job waits in READY until Host fires
 * its id as a trigger. The tests follow each job's status events, progress reports and collection
 * changes, and cover cancel, delete, reprioritising, clearing and stopping. The last test uses the
 * timer engine, which starts ready jobs itself within a concurrency limit. Many checks poll with
 * Host.Until because jobs run on other threads.
 */
using System;
using System.Linq;
using System.Threading;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Xunit;

namespace Brimerel.Xcalibur.Service.Module.Queue.Tests
{
    /// <summary>
    /// One test a job of the module, through the engine that Module registers.
    /// </summary>
    public class EngineTests
    {
        [Fact]
        public void SubmittedJobWaitsThenRunsOnItsTriggerAndLeavesTheQueue()
        {
            using (var host = new Host())
            {
                // Host already subscribes its own progress handler, so this one is the second;
                // Interlocked is used because the engine may raise the event off the test thread.
                var secondHandlerCalls = 0;
                host.Engine.ProgressChangedEvent += (sender, e) => Interlocked.Increment(ref secondHandlerCalls);
                var job = host.Submit("ok");
                // No trigger has fired yet, so the only job is still waiting.
                Assert.Equal(JobItemStatus.READY, Assert.Single(host.Engine.CurrentJobs).Status);
                // The queue was empty, so the job is expected at position 0.
                Assert.Contains(host.Changes, c => c.Operation == ChangeOperation.ADD && c.JobItem.Id == job.Id && c.Position == 0);

                host.Fire(job.Id);

                Assert.True(Host.Until(() => host.StatusesOf(job.Id).Contains(JobItemStatus.FINISHED)));
                // The first status event for the job is expected to be RUNNING, before any
                // terminal status.
                Assert.Equal(JobItemStatus.RUNNING, host.StatusesOf(job.Id).First());
                // "ok" reaches the default branch of Host's executor, which returns "done " plus
                // the id; that result becomes the FINISHED message.
                Assert.Equal("done " + job.Id, host.Statuses.First(s => s.Status == JobItemStatus.FINISHED).Message);
                Assert.True(Host.Until(() => host.Progress.Any(p => p.JobId == job.Id && p.Percentage == 100)));
                // Exactly one call, because the executor reports progress once, at 100.
                Assert.True(Host.Until(() => secondHandlerCalls == 1));
                Assert.Empty(host.Engine.CurrentJobs);
                Assert.Contains(host.Changes, c => c.Operation == ChangeOperation.REMOVE && c.JobItem.Id == job.Id);
            }
        }

        [Fact]
        public void DeserializerPicksTheWorkItemClassByTypeKey()
        {
            using (var host = new Host())
            {
                var deserializer = host.Resolve<IModelDeserializer>();
                // The type key picks the class; an empty JSON object is enough.
                Assert.IsType<CommonWorkItem>(deserializer.Deserialize("CommonAcquireXItem", "{}"));
                Assert.IsType<StandardWorkItem>(deserializer.Deserialize("StandardItem", "{}"));
                // A key with no class of its own falls back to DefaultWorkItem, and the JSON still
                // fills its properties.
                var other = Assert.IsType<DefaultWorkItem>(deserializer.Deserialize("Other", "{\"WorkItemType\":\"x\"}"));
                Assert.Equal("x", other.WorkItemType);
            }
        }

        [Fact]
        public void CancelEndsARunningJobDeletesAWaitingOneAndRefusesAnUnknownId()
        {
            using (var host = new Host())
            {
                // A "token" job waits on its token forever, so only cancellation can end it.
                var running = host.Submit("token");
                var waiting = host.Submit("token");
                host.Fire(running.Id);

                Assert.True(host.Engine.Cancel(running.Id));
                // Cancelling a running job finishes asynchronously, so the removal is polled.
                Assert.True(Host.Until(() => !host.InQueue(running.Id)));
                Assert.Equal(JobItemStatus.CANCELLED, host.StatusesOf(running.Id).Last());

                // The waiting job is expected to be removed at once, since the next line checks
                // without polling.
                Assert.True(host.Engine.Cancel(waiting.Id));
                Assert.Empty(host.Engine.CurrentJobs);
                Assert.False(host.Engine.Cancel("unknown"));
            }
        }

        [Fact]
        public void DeleteRemovesAWaitingJobAndRefusesARunningOne()
        {
            using (var host = new Host())
            {
                // "gate" jobs block until the gate is released, which only happens in Dispose, so
                // the fired job stays running for the whole test.
                var running = host.Submit("gate");
                var waiting = host.Submit("gate");
                host.Fire(running.Id);

                host.Engine.Delete(waiting.Id);
                Assert.False(host.InQueue(waiting.Id));
                // Assert.Throws matches the exact type, so the engine is expected to throw
                // Exception itself and not a subclass.
                Assert.Throws<Exception>(() => host.Engine.Delete(running.Id));
                Assert.True(host.InQueue(running.Id));
            }
        }

        [Fact]
        public void SetPriorityMovesAWaitingJobAndLeavesARunningOne()
        {
            using (var host = new Host())
            {
                var running = host.Submit("gate");
                host.Fire(running.Id);
                // Submitted after the first job started, so both Low jobs queue behind it.
                var first = host.Submit("gate", JobPriority.Low);
                var second = host.Submit("gate", JobPriority.Low);

                host.Engine.SetPriority(second.Id, JobPriority.High);
                // Ignored for a running job: it keeps its place and its Normal priority.
                host.Engine.SetPriority(running.Id, JobPriority.High);

                // second moves ahead of first but not ahead of the running job.
                Assert.Equal(new[] {running.Id, second.Id, first.Id}, host.Engine.CurrentJobs.Select(j => j.Id));
                Assert.Equal(JobPriority.Normal, running.Priority);
            }
        }

        [Fact]
        public void ClearEmptiesTheQueueAndTheEngineReportsIdle()
        {
            using (var host = new Host())
            {
                Assert.True(host.Engine.CheckIsReady());
                Assert.Null(host.Engine.GetCompletedJobs());
                host.Submit("ok");
                host.Submit("ok");
                // The two jobs were never fired, yet waiting jobs alone count as running.
                Assert.True(host.Engine.CheckIsRunning());

                host.Engine.Clear();

                Assert.Empty(host.Engine.CurrentJobs);
                Assert.False(host.Engine.CheckIsRunning());
            }
        }

        [Fact]
        public void StopCancelsEveryRunningJob()
        {
            using (var host = new Host())
            {
                // The slow job only sees its token after the gate opens; the quick one cancels as
                // soon as its token does.
                var slow = host.Submit("gate");
                var quick = host.Submit("token");
                host.Fire(slow.Id);
                host.Fire(quick.Id);

                host.Engine.Stop();

                // The quick job honours its token at once; the slow one winds down when released.
                Assert.True(Host.Until(() => !host.InQueue(quick.Id)));
                // The slow job is still awaiting the gate, so the engine is still stopping.
                Assert.True(host.Engine.CheckIsStopping());
                host.Release();
                Assert.True(Host.Until(() => host.Engine.CurrentJobs.Count == 0));
                Assert.False(host.Engine.CheckIsStopping());
                // Distinct removes repeats; the slow job passes through CANCELLING before
                // CANCELLED.
                Assert.Equal(new[] {JobItemStatus.RUNNING, JobItemStatus.CANCELLING, JobItemStatus.CANCELLED},
                    host.StatusesOf(slow.Id).Distinct().ToArray());
                Assert.Equal(JobItemStatus.CANCELLED, host.StatusesOf(quick.Id).Last());
                // Resume is expected to make the engine ready again after the stop.
                host.Engine.Resume();
                Assert.True(host.Engine.CheckIsReady());
            }
        }

        [Fact]
        public void TimerEngineRunsReadyJobsByPriorityUpToTheConcurrency()
        {
            using (var host = new Host(timerEngine: true))
            {
                // Stopping first keeps the timer from starting jobs while the three are submitted.
                host.Engine.Stop();
                Assert.False(host.Engine.CheckIsReady());
                host.Engine.SetConcurrency(2);
                var low = host.Submit("gate", JobPriority.Low);
                var normal = host.Submit("gate");
                var high = host.Submit("gate", JobPriority.High);

                host.Engine.Resume();
                Assert.True(host.Engine.CheckIsReady());

                // With a concurrency of 2, the High and Normal jobs are picked and Low keeps
                // waiting.
                Assert.True(Host.Until(() => high.Status == JobItemStatus.RUNNING && normal.Status == JobItemStatus.RUNNING));
                Assert.Equal(JobItemStatus.READY, low.Status);
                // Once the gate is open every gate job completes, so Low then runs and finishes.
                host.Release();
                Assert.True(Host.Until(() => host.StatusesOf(low.Id).Contains(JobItemStatus.FINISHED)));

                // A Stop that lands during a tick keeps the poll off until Resume.
                host.Engine.StatusChangedEvent += (sender, e) =>
                {
                    if (e.Status == JobItemStatus.RUNNING)
                        host.Engine.Stop();
                };
                // The handler stops the engine as this job starts; the "ok" executor ignores its
                // token, so the job still finishes.
                var first = host.Submit("ok");
                Assert.True(Host.Until(() => host.StatusesOf(first.Id).Contains(JobItemStatus.FINISHED)));
                var second = host.Submit("ok");
                // A fixed wait, after which the job must still be READY because no poll is
                // running.
                Thread.Sleep(1500);
                Assert.Equal(JobItemStatus.READY, second.Status);
                host.Engine.Resume();
                Assert.True(Host.Until(() => host.StatusesOf(second.Id).Contains(JobItemStatus.FINISHED)));
            }
        }
    }
}
