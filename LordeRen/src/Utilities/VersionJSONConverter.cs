using LorroRo.Versioning;
using Newtonsoft.Json;

namespace LordeRen.Utilities
{
    /// <summary>
    /// Writes a version as its ToString() text and reads it back with T.Parse.
    /// </summary>
    internal sealed class VersionJSONConverter<T> : JsonConverter
        where T : IParseableVersion<T>, IVersion
    {
        public override bool CanRead => true;
        public override bool CanWrite => true;

        public override bool CanConvert(Type objectType)
            => objectType.IsAssignableTo(typeof(T));

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // A null value is allowed and is written as JSON null. Any value that is not a T
            // throws.
            if (value is not T and not null)
                throw new ArgumentException("The given value was not of a supported type!", nameof(value));
            // ReSharper disable once ConditionalAccessQualifierIsNonNullableAccordingToAPIContract
            writer.WriteValue(value?.ToString());
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // JSON null reads back as null, the same as WriteJson writes it.
            if (reader.TokenType == JsonToken.Null)
                return null;
            return T.Parse((string)reader.Value!);
        }
    }
}
