/*
 * A Json.NET converter that turns any JSON into plain .NET values. It loads the whole token, then
 * recursively maps objects to Dictionary<string, object>, arrays to List<object> and scalars to
 * their raw values. Writing is not supported.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LuaEngine.Extensions
{
    /// <summary>
    /// Reads JSON objects as nested IDictionary&lt;string, object&gt; and arrays as lists, so scripts get the whole document
    /// </summary>
    public class NestedDictionaryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IDictionary<string, object>).IsAssignableFrom(objectType);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loads the complete token under the reader, so nested objects are converted too
            // rather than left as JObject.
            return ToObject(JToken.Load(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dictionary = new Dictionary<string, object>();
                    foreach (JProperty property in ((JObject)token).Properties())
                    {
                        // If the same name appears twice in an object, the later value overwrites
                        // the earlier one.
                        dictionary[property.Name] = ToObject(property.Value);
                    }
                    return dictionary;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (JToken item in (JArray)token)
                    {
                        list.Add(ToObject(item));
                    }
                    return list;
                default:
                    // A JSON null becomes a C# null. Any other scalar becomes its Json.NET value,
                    // such as long, double, string or bool.
                    return ((JValue)token).Value;
            }
        }
    }
}
