using System;
using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// The event data of a job added to or removed from the queue at a position.
    /// </summary>
    public class JobItemCollectionChangedEventArgs : EventArgs
    {
        public JobItemHeader JobItem { get; set; }

        public ChangeOperation Operation { get; set; }

        public int Position { get; set; }
    }
}
