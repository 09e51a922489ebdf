using System;

namespace Brimerel.Xcalibur.Common.Models.Queue
{
    /// <summary>
    /// The queue data of a job: its id, state, priority and times.
    /// </summary>
    public class JobItemHeader : DisposableObject
    {
        public string Id { get; } = Guid.NewGuid().ToString();

        public JobItemStatus Status { get; private set; }

        /// <summary>
        /// The message given with the last status change.
        /// </summary>
        public string StatusMessage { get; private set; }

        public JobPriority Priority { get; set; }

        public DateTime SubmitTime { get; set; }

        public DateTime? CompletionTime { get; set; }

        public void SetItemStatus(JobItemStatus status, string message)
        {
            Status = status;
            StatusMessage = message;
        }
    }
}
