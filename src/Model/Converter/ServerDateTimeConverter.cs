/*
 * Converts ServerDateTime to and from a JSON string: reading hands the string to
 * ServerDateTime.Parse, and writing emits only the date part of ServerLastDateTime as
 * month/day/year in invariant culture.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeTracking.Model.Converter
{
    public class ServerDateTimeConverter : JsonConverter<ServerDateTime>
    {
        public  override ServerDateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) =>
            ServerDateTime.Parse(reader.GetString());

        public override void Write(
            Utf8JsonWriter writer,
            ServerDateTime serverDateTime,
            JsonSerializerOptions options) =>
            writer.WriteStringValue(serverDateTime.ServerLastDateTime.GetValueOrDefault().ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
    }
}
