using System;

namespace Brimerel.Xcalibur.Service.Contracts.Shared
{
    /// <summary>
    /// A source of triggers; the event data is the id of the job to run.
    /// </summary>
    public interface ITriggerSource
    {
        event EventHandler<object> Triggered;
    }
}
