namespace Brimerel.Xcalibur.Service.Contracts.Shared
{
    /// <summary>
    /// Something that is driven by a trigger source.
    /// </summary>
    public interface ISupportTriggerSource
    {
        void SetTriggerSource(ITriggerSource source);
    }
}
