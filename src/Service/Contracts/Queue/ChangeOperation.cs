namespace Brimerel.Xcalibur.Service.Contracts.Queue
{
    /// <summary>
    /// How the job collection changed.
    /// </summary>
    public enum ChangeOperation
    {
        ADD,
        REMOVE
    }
}
