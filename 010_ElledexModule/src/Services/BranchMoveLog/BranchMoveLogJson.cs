/*
 * Turns one BranchMoveLogLine into a single-line JSON string and back, as one line of a .jsonl
 * log. The options keep the C# property names and read names case-insensitively. Enums are written
 * as their names, null values are omitted, and DateTime values are stored without a zone suffix.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elledex.Module.Services.BranchMoveLog
{
    public static class BranchMoveLogJson
    {
        /// <summary>
        /// Built once and shared by every Serialize and Deserialize call.
        /// </summary>
        public static readonly JsonSerializerOptions Options = CreateOptions();

        static JsonSerializerOptions CreateOptions() =>
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = null,
                PropertyNameCaseInsensitive = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = false,
                Converters = { new JsonStringEnumConverter(), new LocalDateTimeConverter() }
            };

        public static string Serialize(BranchMoveLogLine line) => JsonSerializer.Serialize(line, Options);

        public static BranchMoveLogLine? Deserialize(string json) => JsonSerializer.Deserialize<BranchMoveLogLine>(json, Options);

        // schreibt und liest die Zeit ohne Zeitzone
        sealed class LocalDateTimeConverter : JsonConverter<DateTime>
        {
            /// <summary>
            /// Seven fraction digits match DateTime's 100-nanosecond ticks, so a written value
            /// reads back with the same ticks; no offset is written.
            /// </summary>
            const string Format = "yyyy-MM-dd'T'HH:mm:ss.fffffff";

            /// <summary>
            /// With DateTimeStyles.None, a string without an offset comes back with Kind
            /// Unspecified.
            /// </summary>
            public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                DateTime.Parse(reader.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.None);

            public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
        }
    }
}
