/*
 * Test harness that builds an Autofac container around the module, initialises the engine, acts as
 * its trigger source and collects its status, progress and collection-change events into
 * thread-safe queues. Tests submit jobs through Submit, start them with Fire, open the shared gate
 * with Release and poll the queues with Until. Dispose releases the gate before disposing the
 * container.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Brimerel.Xcalibur.Service.Module.Queue.Tests
{
    /// <summary>
    /// Composes the module as the service does: Module, a logger factory, an executor named for the
    /// work item types "ok", "fail", "gate" and "token", the disposable-factory and a trigger source.
    /// It records what the engine's events report.
    /// </summary>
    internal sealed class Host : ITriggerSource, IDisposable
    {
        private readonly IContainer _container;
        /// <summary>
        /// One gate shared by every executor from this container; setting it once releases all
        /// "gate" jobs, waiting and future.
        /// </summary>
        private readonly TaskCompletionSource<bool> _gate = new TaskCompletionSource<bool>();

        public Host(bool timerEngine = false)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new Module());
            builder.RegisterInstance(NullLoggerFactory.Instance).As<ILoggerFactory>();
            // One registration under four names; each name resolves a new Executor that branches
            // on the work item type.
            builder.Register(c => new Executor(_gate.Task))
                .Named<IJobExecutor>("ok").Named<IJobExecutor>("fail")
                .Named<IJobExecutor>("gate").Named<IJobExecutor>("token");
            // Maps an executor name to an owned instance resolved by that name; a name with no
            // registration, such as "none", makes ResolveNamed throw.
            builder.Register<Func<string, Owned<IJobExecutor>>>(c =>
                {
                    var context = c.Resolve<IComponentContext>();
                    return name => context.ResolveNamed<Owned<IJobExecutor>>(name);
                })
                .Named<Func<string, Owned<IJobExecutor>>>("disposable-factory");
            if (timerEngine)
            {
                // Registered after the module, so this registration becomes the default
                // IJobProcessEngine.
                builder.RegisterType<TimerTriggerJobProcessEngine>().As<IJobProcessEngine>().SingleInstance();
            }

            _container = builder.Build();
            Engine = _container.Resolve<IJobProcessEngine>();
            // Init runs before the trigger source is set and before the handlers below are
            // attached.
            Engine.Init();
            (Engine as ISupportTriggerSource)?.SetTriggerSource(this);
            // Handlers may run on engine threads, hence the concurrent queues.
            Engine.StatusChangedEvent += (sender, e) => Statuses.Enqueue(e);
            Engine.ProgressChangedEvent += (sender, e) => Progress.Enqueue(e);
            Engine.JobItemCollectionChanged += (sender, e) => Changes.Enqueue(e);
        }

        public event EventHandler<object> Triggered;

        public IJobProcessEngine Engine { get; }

        public ConcurrentQueue<JobStatusChangedEventArgs> Statuses { get; } = new ConcurrentQueue<JobStatusChangedEventArgs>();

        public ConcurrentQueue<ProgressChangedEventArgs> Progress { get; } = new ConcurrentQueue<ProgressChangedEventArgs>();

        public ConcurrentQueue<JobItemCollectionChangedEventArgs> Changes { get; } = new ConcurrentQueue<JobItemCollectionChangedEventArgs>();

        public T Resolve<T>() => _container.Resolve<T>();

        public JobItem Submit(string type, JobPriority priority = JobPriority.Normal) =>
            Engine.Submit(new DefaultWorkItem {WorkItemType = type}, priority);

        /// <summary>
        /// Fires from a pool thread, with no synchronization context, as the service's source does.
        /// </summary>
        public void Fire(string jobId) => Task.Run(() => Triggered?.Invoke(this, jobId)).Wait();

        /// <summary>
        /// Lets the "gate" jobs go on.
        /// </summary>
        public void Release() => _gate.TrySetResult(true);

        /// <summary>
        /// Statuses in the order the events arrived.
        /// </summary>
        public JobItemStatus[] StatusesOf(string jobId) =>
            Statuses.Where(s => s.Id == jobId).Select(s => s.Status).ToArray();

        /// <summary>
        /// Copies the collection before searching it.
        /// </summary>
        public bool InQueue(string jobId) => Engine.CurrentJobs.ToArray().Any(j => j.Id == jobId);

        /// <summary>
        /// Polls every 10 ms for up to 20 seconds and returns false on timeout, so a failed wait
        /// fails its assert and the test does not hang.
        /// </summary>
        public static bool Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                Thread.Sleep(10);
            }

            return true;
        }

        public void Dispose()
        {
            // Opens the gate first so executors still awaiting it can finish; TrySetResult also
            // tolerates a gate that a test has already released.
            Release();
            _container.Dispose();
        }

        private class Executor : IJobExecutor
        {
            private readonly Task _gate;

            public Executor(Task gate)
            {
                _gate = gate;
            }

            public async Task<string> Process(JobItem item, CancellationToken token, IProgress<ProgressChangedEventArgs> progress)
            {
                // "fail" throws inside the async method, so the returned task faults; "ok" and any
                // other type skip straight to the progress report.
                switch (item.WorkItem.WorkItemType)
                {
                    case "fail":
                        throw new InvalidOperationException("boom");
                    case "gate":
                        await _gate;
                        // After the gate opens, a job cancelled meanwhile ends with a cancellation
                        // exception and not a result.
                        token.ThrowIfCancellationRequested();
                        break;
                    case "token":
                        // Never completes on its own; only the token ends it, by throwing.
                        await Task.Delay(Timeout.Infinite, token);
                        break;
                }

                // Reached only by jobs that were neither failed nor cancelled.
                progress.Report(new ProgressChangedEventArgs(item.Id, 100));
                return "done " + item.Id;
            }
        }
    }
}
