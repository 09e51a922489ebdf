namespace Brimerel.Xcalibur.Common.Models.Queue
{
    /// <summary>
    /// Base class of the work that a job carries.
    /// </summary>
    public abstract class WorkItemBase
    {
        /// <summary>
        /// The name that the job executor is resolved by.
        /// </summary>
        public string WorkItemType { get; set; }
    }
}
