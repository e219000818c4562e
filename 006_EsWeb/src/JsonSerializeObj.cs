using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace EsWeb
{
    /// <summary>
    /// Base of the objects kept in the session and the cache (ConnInfo, MbSessionData): JsonSetting is
    /// the one setting they are written and read back with as JSON (Redis), keeping the runtime type of
    /// object members; as ISerializable they travel as that same JSON text.
    /// </summary>
    public abstract class JsonSerializeObj : ISerializable
    {
        public static JsonSerializerSettings JsonSetting { get; } = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        protected JsonSerializeObj()
        {
        }

        protected JsonSerializeObj(SerializationInfo info, StreamingContext context)
        {
            JsonConvert.PopulateObject(info.GetString("json"), this, JsonSetting);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("json", JsonConvert.SerializeObject(this, JsonSetting));
        }
    }
}
