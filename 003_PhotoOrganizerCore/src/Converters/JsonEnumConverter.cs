/*
 * System.Text.Json converter for one enum type, used to read old JSON settings. It accepts the
 * value's name in any letter case, a number, or a number written as a string; a name or number
 * the enum does not define reads as the enum's default value rather than failing the whole file.
 * It writes the name, or the number when the value has no name.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhotoOrganizer.Core.Converters;

public sealed class JsonEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                var text = reader.GetString()?.Trim();
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fromText))
                    return FromNumber(fromText);
                return Enum.TryParse<TEnum>(text, ignoreCase: true, out var named) && Enum.IsDefined(named)
                    ? named
                    : default;
            case JsonTokenType.Number:
                return reader.TryGetInt64(out var number) ? FromNumber(number) : default;
            case JsonTokenType.Null:
                return default;
            default:
                throw new JsonException($"Cannot read {typeof(TEnum).Name} from {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        var name = Enum.GetName(value);
        if (name is not null)
            writer.WriteStringValue(name);
        else
            writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
    }

    private static TEnum FromNumber(long number)
    {
        var value = (TEnum)Enum.ToObject(typeof(TEnum), number);
        return Enum.IsDefined(value) ? value : default;
    }
}
