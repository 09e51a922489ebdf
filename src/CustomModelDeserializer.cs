/*
 * Picks a concrete work-item class from the type key and deserializes the JSON into it with
 * Newtonsoft.Json, falling back to the default work-item type.
 */
using Brimerel.Xcalibur.Common.Models.Queue;
using Brimerel.Xcalibur.Common.Models.WorkItem;
using Brimerel.Xcalibur.Service.Contracts;

namespace Brimerel.Xcalibur.Service.Module.Queue
{
    internal class CustomModelDeserializer : IModelDeserializer
    {
        public object Deserialize(string typeKey, string json)
        {
            switch (typeKey)
            {
                case "CommonAcquireXItem":
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<CommonWorkItem>(json);
                case "StandardItem":
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<StandardWorkItem>(json);
            }
            // Any key not matched above, null included, ends here rather than throwing.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DefaultWorkItem>(json);
        }
    }
}
