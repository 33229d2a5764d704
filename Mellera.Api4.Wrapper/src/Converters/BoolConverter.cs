using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Converters
{
    /// <summary>
    /// Reads a JSON bool or its text ("true"/"false"), as documents converted from XML carry it.
    /// </summary>
    public class BoolConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                return bool.Parse(reader.GetString());
            }

            return reader.GetBoolean();
        }

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }
    }
}
