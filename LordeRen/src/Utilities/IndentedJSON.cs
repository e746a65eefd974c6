/*
 * Serializes an object to indented JSON with a chosen indent width, using Newtonsoft's default
 * serializer or one built from the given settings.
 */
using Newtonsoft.Json;

namespace LordeRen.Utilities
{
    internal static class IndentedJSON
    {
        public static string SerializeObject(object value, int indentSize, JsonSerializerSettings? settings = null)
        {
            // A null settings argument uses JsonSerializer.CreateDefault.
            JsonSerializer jsonSerializer = settings == null ? JsonSerializer.CreateDefault() : JsonSerializer.Create(settings);

            using var stringWriter = new StringWriter();
            using var jsonTextWriter = new JsonTextWriter(stringWriter)
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                Indentation = indentSize
            };

            jsonSerializer.Serialize(jsonTextWriter, value);
            return stringWriter.ToString();
        }
    }
}
