/*
 * Converts nullable DateTime values to and from JSON strings in one fixed, culture-invariant
 * "yyyy-MM-dd HH:mm:ss" pattern.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeTracking.Model
{
    public class CustomDateTimeConverter : JsonConverter<DateTime?>
    {
        private readonly string _format = "yyyy-MM-dd HH:mm:ss";

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string dateString = reader.GetString();
            // A null or empty JSON string reads as null instead of failing.
            if (string.IsNullOrEmpty(dateString))
                return null;
            // Exact parsing rejects near matches, such as a "T" separator or missing seconds, and
            // those reach the JsonException below.
            if (DateTime.TryParseExact(dateString, _format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                return result;
            throw new JsonException($"Nie udało się sparsować daty: {dateString}");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.Value.ToString(_format, CultureInfo.InvariantCulture));
        }
    }
}
