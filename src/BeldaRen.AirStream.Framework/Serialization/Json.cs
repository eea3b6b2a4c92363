using Newtonsoft.Json;

namespace BeldaRen.AirStream.Framework.Serialization
{
    public static class Json
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Serializes the object as indented JSON, leaving out null values when asked to.
        /// </summary>
        public static string SerializePretty(object value, bool ignoreNullValues = false)
        {
            // Ignore leaves a null-valued property out of the output altogether, rather than
            // writing null.
            return JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include
            });
        }
    }
}
