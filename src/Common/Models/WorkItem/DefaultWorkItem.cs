using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    /// <summary>
    /// The work item of any other type key.
    /// </summary>
    public class DefaultWorkItem : WorkItemBase
    {
    }
}
