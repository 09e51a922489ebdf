namespace Brimerel.Xcalibur.Common.Models.Queue
{
    /// <summary>
    /// The priority of a job; a larger number ranks ahead in the queue.
    /// </summary>
    public enum JobPriority
    {
        Low,
        Normal,
        High
    }
}
