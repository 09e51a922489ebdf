using System;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// The event data of <see cref="IJobPersistence.JobItemAdded"/>.
    /// </summary>
    public class JobItemAddedArgs : EventArgs
    {
    }
}
