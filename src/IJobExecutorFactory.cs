/*
 * Declares a factory that looks up job executors by name.
 */
using Autofac.Features.OwnedInstances;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    internal interface IJobExecutorFactory
    {
        /// <summary>
        /// Disposing the returned Owned wrapper releases the executor's Autofac lifetime scope.
        /// </summary>
        Owned<IJobExecutor> GetExecutor(string name);
    }
}
