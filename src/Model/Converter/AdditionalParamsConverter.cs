/*
 * Reads AdditionalParams from either a JSON object or an empty JSON array, which becomes an empty
 * instance; JSON null gives null, and anything else fails. Writing delegates to the serializer
 * unchanged.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using TimeTracking.Model;

namespace TimeTracking.Model.Converter
{
    public class AdditionalParamsConverter : JsonConverter<AdditionalParams>
    {
        public override AdditionalParams Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                return JsonSerializer.Deserialize<AdditionalParams>(ref reader, options);
            }

            if (reader.TokenType == JsonTokenType.StartArray)
            {
                // ParseValue consumes the whole array, leaving the reader on its closing token as
                // a converter must; a non-empty array falls through to the exception below.
                using (var document = JsonDocument.ParseValue(ref reader))
                {
                    if (document.RootElement.GetArrayLength() == 0)
                    {
                        return new AdditionalParams();
                    }
                }
            }

            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // Reached for strings, numbers, booleans and non-empty arrays.
            throw new JsonException("Unexpected token for AdditionalParams");
        }

        public override void Write(Utf8JsonWriter writer, AdditionalParams value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, options);
        }
    }
}
