using Newtonsoft.Json;

namespace EsWeb
{
    /// <summary>
    /// Base of the objects kept in the session and the cache as JSON (Redis): JsonSetting is the one
    /// setting they are written and read back with, keeping the runtime type of object members.
    /// Written from its callers.
    /// </summary>
    public abstract class JsonSerializeObj
    {
        public static JsonSerializerSettings JsonSetting { get; } = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}
