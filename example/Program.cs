// Stands in for the service that loads the queue module: it builds the container with Module and
// supplies what the service would (a console logger factory, the executors registered by work item
// type name, the "disposable-factory" and a trigger source), then drives the engine with the work
// items read from standard input, one "<type key> <json>" a line.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Shared;
using Microsoft.Extensions.Logging;
using QueueModule = Brimerel.Xcalibur.Service.Module.Queue.Module;

namespace Example
{
    /// <summary>
    /// Reports progress in four steps and returns the work item's class and the job id.
    /// </summary>
    internal class SampleExecutor : IJobExecutor
    {
        /// <summary>
        /// Awaits 100 ms before each of the reports 25, 50, 75 and 100, so a job takes about 400
        /// ms; a cancelled token makes Task.Delay throw instead of reporting further.
        /// </summary>
        public async Task<string> Process(JobItem item, CancellationToken token, IProgress<ProgressChangedEventArgs> progress)
        {
            for (var percentage = 25; percentage <= 100; percentage += 25)
            {
                await Task.Delay(100, token);
                progress.Report(new ProgressChangedEventArgs(item.Id, percentage));
            }

            // Uses the runtime class of the work item, so a "StandardItem" line yields
            // "StandardWorkItem <id> done".
            return item.WorkItem.GetType().Name + " " + item.Id + " done";
        }
    }

    /// <summary>
    /// Fire hands the job id to whatever the engine subscribed through SetTriggerSource; with no
    /// subscriber it does nothing.
    /// </summary>
    internal class TriggerSource : ITriggerSource
    {
        public event EventHandler<object> Triggered;

        public void Fire(string jobId)
        {
            Triggered?.Invoke(this, jobId);
        }
    }

    internal static class Program
    {
        private static void Main()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new QueueModule());
#pragma warning disable CS0618 // the ILoggingBuilder form needs a service collection that this host has not
            builder.RegisterInstance(new LoggerFactory().AddConsole()).As<ILoggerFactory>();
#pragma warning restore CS0618
            // One executor type serves both type keys; a work item whose type name is neither has
            // no executor registered here.
            builder.RegisterType<SampleExecutor>()
                .Named<IJobExecutor>("CommonAcquireXItem")
                .Named<IJobExecutor>("StandardItem");
            // Resolves IComponentContext instead of keeping c, since c is only valid during this
            // resolve call and the returned function is called later; Owned lets the caller
            // dispose each executor once its job ends.
            builder.Register<Func<string, Owned<IJobExecutor>>>(c =>
                {
                    var context = c.Resolve<IComponentContext>();
                    return name => context.ResolveNamed<Owned<IJobExecutor>>(name);
                })
                .Named<Func<string, Owned<IJobExecutor>>>("disposable-factory");

            using (var container = builder.Build())
            {
                var engine = container.Resolve<IJobProcessEngine>();
                var deserializer = container.Resolve<IModelDeserializer>();
                engine.Init();
                var trigger = new TriggerSource();
                ((ISupportTriggerSource) engine).SetTriggerSource(trigger);
                // The handlers are attached before any Submit, so the queue ADD events of every
                // submitted job get printed.
                engine.StatusChangedEvent += (sender, e) =>
                    Console.WriteLine($"status {e.Id} {e.Status} {e.Message}");
                engine.ProgressChangedEvent += (sender, e) =>
                    Console.WriteLine($"progress {e.JobId} {e.Percentage}%");
                engine.JobItemCollectionChanged += (sender, e) =>
                    Console.WriteLine($"queue {e.Operation} {e.JobItem.Id} at {e.Position}");

                var jobIds = new List<string>();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Splits at the first space only, so the JSON may itself contain spaces;
                    // "StandardItem" alone yields one part and the JSON defaults to "{}".
                    var parts = line.Trim().Split(new[] {' '}, 2);
                    // The cast throws if the deserializer returns a model that is not a
                    // WorkItemBase.
                    var workItem = (WorkItemBase) deserializer.Deserialize(parts[0], parts.Length > 1 ? parts[1] : "{}");
                    var jobItem = engine.Submit(workItem);
                    Console.WriteLine("submitted " + jobItem.Id);
                    jobIds.Add(jobItem.Id);
                }

                // Triggers go out only after standard input ends, once per job and in submit
                // order.
                foreach (var jobId in jobIds)
                {
                    trigger.Fire(jobId);
                }

                // Polls every 100 ms for up to 30 seconds; an empty queue ends the wait early, and
                // any jobs still queued are reported before the container is disposed.
                var deadline = DateTime.Now.AddSeconds(30);
                while (engine.CurrentJobs.Count > 0 && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }

                Console.WriteLine("jobs left in the queue: " + engine.CurrentJobs.Count);
            }
        }
    }
}
