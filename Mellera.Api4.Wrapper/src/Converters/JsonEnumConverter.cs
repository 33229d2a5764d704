using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Converters
{
    /// <summary>
    /// Reads an enum by its name (any case) or its number, and writes its name.
    /// </summary>
    public class JsonEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                return (T)Enum.ToObject(typeof(T), reader.GetInt32());
            }

            return (T)Enum.Parse(typeof(T), reader.GetString(), true);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }
}
