namespace Brimerel.Xcalibur.Common.Models.Queue
{
    /// <summary>
    /// A job in the queue together with its work item.
    /// </summary>
    public class JobItem : JobItemHeader
    {
        public JobItem(WorkItemBase workItem)
        {
            WorkItem = workItem;
        }

        public WorkItemBase WorkItem { get; set; }
    }
}
