namespace Brimerel.Xcalibur.Service.Contracts
{
    /// <summary>
    /// Creates a model from its JSON, picking the model type by a type key.
    /// </summary>
    public interface IModelDeserializer
    {
        object Deserialize(string typeKey, string json);
    }
}
