using Brimerel.Xcalibur.Common.Models.Queue;

namespace Brimerel.Xcalibur.Common.Models.WorkItem
{
    /// <summary>
    /// The work item of the "StandardItem" type key.
    /// </summary>
    public class StandardWorkItem : WorkItemBase
    {
    }
}
