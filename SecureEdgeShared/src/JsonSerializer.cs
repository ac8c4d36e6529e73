/*
 * A thin wrapper over Json.NET: values are written as indented JSON and read back with the default
 * settings.
 */
using Newtonsoft.Json;

namespace SecureEdgeShared
{
    public static class JsonSerializer
    {
        public static string Serialize<T>(T value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
