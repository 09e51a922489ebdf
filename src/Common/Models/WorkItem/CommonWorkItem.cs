using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    /// <summary>
    /// The work item of the "CommonAcquireXItem" type key.
    /// </summary>
    public class CommonWorkItem : WorkItemBase
    {
    }
}
