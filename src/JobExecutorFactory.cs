/*
 * Hands out job executors by name through a factory delegate that is resolved once from the
 * Autofac scope under a named registration.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    [ExcludeFromCodeCoverage]
    internal class JobExecutorFactory : IJobExecutorFactory
    {
        private readonly Func<string, Autofac.Features.OwnedInstances.Owned<IJobExecutor>> _factory;

        public JobExecutorFactory(ILifetimeScope scope)
        {
            _factory = scope.ResolveNamed<Func<string, Autofac.Features.OwnedInstances.Owned<IJobExecutor>>>(
                "disposable-factory");
        }

        public Autofac.Features.OwnedInstances.Owned<IJobExecutor> GetExecutor(string name)
        {
            // Each call returns a new Owned wrapper. Disposing it ends the executor's lifetime
            // scope, so the caller is responsible for that disposal.
            return _factory(name);
        }
    }
}
