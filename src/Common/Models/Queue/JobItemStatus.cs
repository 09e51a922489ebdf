namespace Brimerel.Xcalibur.Common.Models.Queue
{
    /// <summary>
    /// The states of a job. The collection manager and the process engine name the same states
    /// with two spellings, so each upper-case member is an alias of its partner.
    /// </summary>
    public enum JobItemStatus
    {
        Waiting,
        Executing,
        PausePending,
        Paused,
        Aborted,
        Completed,
        Error,

        READY = Waiting,
        RUNNING = Executing,
        CANCELLING = PausePending,
        READ = Paused,
        CANCELLED = Aborted,
        FINISHED = Completed,
        ERROR = Error
    }
}
