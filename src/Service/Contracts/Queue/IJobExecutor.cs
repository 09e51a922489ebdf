using System;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// Runs the work of a job; executors are resolved by the work item type name.
    /// </summary>
    public interface IJobExecutor
    {
        /// <returns>The result, which becomes the message of the FINISHED status.</returns>
        Task<string> Process(JobItem item, CancellationToken token, IProgress<ProgressChangedEventArgs> progress);
    }
}
