using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Converters
{
    /// <summary>
    /// Reads a JSON number or a number in text.
    /// </summary>
    public class LongConverter : JsonConverter<long>
    {
        public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return long.Parse(reader.GetString(), CultureInfo.InvariantCulture);
            }

            return reader.GetInt64();
        }

        public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }
}
