using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Mellera.Api4.Wrapper.Converters
{
    /// <summary>
    /// Reads an array of numbers (as numbers or text), or a single value, which is how a list
    /// with one element arrives from a document converted from XML.
    /// </summary>
    public class IntListConverter : JsonConverter<IEnumerable<int>>
    {
        public override IEnumerable<int> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var result = new List<int>();
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                result.Add(ReadInt(ref reader));
                return result;
            }

            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                result.Add(ReadInt(ref reader));
            }

            return result;
        }

        public override void Write(Utf8JsonWriter writer, IEnumerable<int> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var item in value)
            {
                writer.WriteNumberValue(item);
            }
            writer.WriteEndArray();
        }

        private static int ReadInt(ref Utf8JsonReader reader)
        {
            return reader.TokenType == JsonTokenType.String
                ? int.Parse(reader.GetString(), CultureInfo.InvariantCulture)
                : reader.GetInt32();
        }
    }
}
