using System.Text.Json;
using System.Text.Json.Serialization;
using Elledex.Module.Helpers;

namespace Elledex.Module.JsonConverters {
    /// <summary>
    /// Writes an enum as its member name, as Lexware expects it (e.g. "serviceperiod", "net"), and
    /// reads the name back without regard to case.
    /// </summary>
    public class EnumNameJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum {
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            var text = reader.GetString();
            if (Enum.TryParse(text, true, out TEnum value))
                return value;
            throw new JsonException($"Unbekannter Wert '{text}' für {typeof(TEnum).Name}.");
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }

    public class ShippingTypeJsonConverter : EnumNameJsonConverter<ShippingType> {
    }

    public class TaxTypeJsonConverter : EnumNameJsonConverter<LexwareTaxType> {
    }
}
