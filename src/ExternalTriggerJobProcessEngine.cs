/*
 * Schedules jobs when an attached trigger source raises its event, using the event data as the id
 * of the job to run. SetTriggerSource subscribes the engine to the source, and Dispose removes
 * that subscription. Init points the job collection manager at a cache folder under the common
 * application-data directory, keeping persisted items in stored order, before the base engine
 * initializes. Triggers are handled under a private lock.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Service.Contracts.Queue;
using Brimerel.Xcalibur.Service.Contracts.Shared;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    internal class ExternalTriggerJobProcessEngine : JobProcessEngineBase, ISupportTriggerSource
    {
        public ExternalTriggerJobProcessEngine(IJobCollectionManager jobCollectionManager,
            IJobExecutorFactory jobExecutorFactory, ILoggerFactory loggerFactory)
            : base(jobCollectionManager, jobExecutorFactory, loggerFactory)
        {
        }


        public void SetTriggerSource(ITriggerSource source)
        {
            // The source is kept so Dispose can detach the handler later.
            _source = source;
            _source.Triggered += SourceTriggered;
        }


        private void SourceTriggered(object sender, object data)
        {
            Triggered(data);
        }


        protected override void Triggered(object jobId)
        {
            // This check outside the lock skips locking when there is nothing to run. It is
            // repeated once the lock is held, so the decision rests on the state seen inside the
            // lock.
            if ((CurrentJobs.Count == 0) || (JobExecutorFactory == null))
            {
                return;
            }
            try
            {
                System.Threading.Monitor.Enter(_lock);
                if ((CurrentJobs.Count == 0) || (JobExecutorFactory == null))
                {
                    return;
                }
                // Trigger data that is not a string makes this cast throw, and the finally block
                // still releases the lock.
                ScheduleJob((string) jobId);
            }
            finally
            {
                System.Threading.Monitor.Exit(_lock);
            }
        }


        public override void Init()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var path = Path.Combine(appData, "Brimerel", "Xcalibur", "CacheData");
            // The identity ordering keeps items in the order the store returns them. A null abort
            // expression selects the manager's default, which aborts items left Executing or
            // PausePending.
            JobCollectionManager.Init(path, jobItems => jobItems, null);
            base.Init();
        }


        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Covers disposal when no source was ever set.
            if (_source != null)
            {
                _source.Triggered -= SourceTriggered;
            }
        }


        private ITriggerSource _source;
        private readonly object _lock = new object();
    }
}
