/*
 * Immutable record of one job status change, holding the job id, the new status, an optional
 * completion time and the status message, all set once in the constructor.
 */
using System;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// The event data of a job's status change.
    /// </summary>
    public class JobStatusChangedEventArgs : EventArgs
    {
        public JobStatusChangedEventArgs(string id, JobItemStatus status, DateTime? completionTime, string message)
        {
            Id = id;
            Status = status;
            CompletionTime = completionTime;
            Message = message;
        }

        public string Id { get; }

        public JobItemStatus Status { get; }

        /// <summary>
        /// Null when the change was reported without a completion time.
        /// </summary>
        public DateTime? CompletionTime { get; }

        public string Message { get; }
    }
}
