/*
 * Drives the shared job queue from a one-second timer. Each tick takes a lock, pauses the timer
 * and asks the base engine to start READY jobs up to the concurrency limit, then restarts the
 * timer unless the engine was stopped. Init must run before the other members: it points the
 * collection manager at its data folder with its ordering, creates the timer, and only then hooks
 * the base collection events. Stop and Resume switch a volatile flag together with the timer, so a
 * tick already in progress honours a stop.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using System.Timers;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    /// <summary>
    /// Represents a job process engine that is triggered by a timer.
    /// </summary>
    internal class TimerTriggerJobProcessEngine : JobProcessEngineBase
    {
        private Timer _timer;
        /// <summary>
        /// Written by Stop and Resume and read in the tick's finally block on a timer thread, hence
        /// volatile.
        /// </summary>
        private volatile Boolean _isStopped;
        private readonly Object _lock = new Object();

        public TimerTriggerJobProcessEngine(IJobCollectionManager jobCollectionManager, IJobExecutorFactory jobExecutorFactory, ILoggerFactory loggerFactory)
            :base (jobCollectionManager,jobExecutorFactory,loggerFactory)
        {
        }

        public override void Init()
        {
            var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var path = Path.Combine(commonApplicationData, "Brimerel", "Xcalibur", "QueueData");
            // Higher priority comes first; within one priority, the most recently submitted job
            // comes first.
            JobCollectionManager.Init(path, jobItems => jobItems.OrderByDescending(j => j.Priority).ThenByDescending(j => j.SubmitTime));
            _timer = new Timer(1000);
            _timer.Elapsed += TimerElapsed;
            _timer.Enabled = true;

            base.Init();
        }

        /// <inheritdoc />
        public override Boolean CheckIsReady()
        {
            return _timer.Enabled;
        }

        /// <inheritdoc />
        public override void Stop()
        {
            // The flag is set before the timer is disabled, so a tick already running does not
            // restart the timer in its finally block.
            _isStopped = true;
            _timer.Enabled = false;
            base.Stop();
        }

        /// <inheritdoc />
        public override void Resume()
        {
            _isStopped = false;
            // Nothing is scheduled here; READY jobs start on the next tick, about a second later.
            _timer.Enabled = true;
        }

        /// <summary>
        /// Handler for all timer events.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private void TimerElapsed(Object sender, ElapsedEventArgs e)
        {
            Triggered(e);
        }
        
        /// <inheritdoc/>
        protected override void Triggered(Object data)
        {
            // This cheap check runs without the lock and is repeated under it, because jobs can be
            // removed in between.
            if (CurrentJobs.Count <= 0 || JobExecutorFactory is null)
                return;

            try
            {
                System.Threading.Monitor.Enter(_lock);
                // Pausing the timer keeps further ticks from queueing behind the lock while jobs
                // are being started.
                _timer?.Stop();

                if (CurrentJobs.Count <= 0 || JobExecutorFactory is null)
                    return;
                
                ScheduleJobs();

            }
            finally
            {
                // The null check matters because Dispose clears _timer while a tick may still be
                // inside this method. A Stop during the tick keeps the timer off until Resume.
                if (!_isStopped)
                    _timer?.Start();
                System.Threading.Monitor.Exit(_lock);
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            var t = _timer;
            // The field is cleared before disposal, so a tick still running finds null rather than
            // a disposed timer.
            _timer = null;
            if (t != null)
            {
                t.Elapsed -= TimerElapsed;
                t.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
