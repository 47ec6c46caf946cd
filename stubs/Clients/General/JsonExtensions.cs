// Stand-in for the Clients.General library: JSON helpers.
using Newtonsoft.Json;

namespace Clients.General.HttpClient.Extensions
{
    /// <summary>
    /// Newtonsoft JSON round trip.
    /// </summary>
    public static class JsonExtensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
