using System.Diagnostics.CodeAnalysis;
using Autofac;
using Brimerel.Xcalibur.Service.Contracts;
using Brimerel.Xcalibur.Service.Contracts.Queue;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    /// <inheritdoc />
    /// <summary>
    /// These are the Queue service module registrations.
    /// Add registrations of interfaces that belong to the Queue service module here.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class Module : global::Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Every registration here is a singleton, so one job collection and one persistence
            // store are shared across the service.
            builder.RegisterType<CustomModelDeserializer>().As<IModelDeserializer>().SingleInstance();

            builder.RegisterType<JobExecutorFactory>().As<IJobExecutorFactory>().SingleInstance();

            // The external-trigger engine is the one resolved as IJobProcessEngine. The timer
            // engine is not registered here.
            builder.RegisterType<ExternalTriggerJobProcessEngine>().As<IJobProcessEngine>().SingleInstance();

            builder.RegisterType<JobCollectionManager>().As<IJobCollectionManager>().SingleInstance();

            builder.RegisterType<InMemoryJobPersistence>().As<IJobPersistence>().SingleInstance();
        }
    }
}
