using System;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// The progress of a running job, reported by its executor.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(string jobId, int percentage)
        {
            JobId = jobId;
            Percentage = percentage;
        }

        public string JobId { get; }

        public int Percentage { get; }
    }
}
