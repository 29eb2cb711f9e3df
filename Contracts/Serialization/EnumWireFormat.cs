using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Contracts.Serialization;

/// <summary>
/// How enums travel on the wire: written as their PascalCase member names ("ExternalLicense"); read
/// from a name in any casing (PascalCase, camelCase, snake_case, UPPER_CASE) or from a number. An
/// unknown name reads as the enum's <c>Unknown</c> member, or fails when the enum has none.
/// </summary>
public static class EnumWireFormat
{
    public static JsonConverter Converter() => new WireEnumConverterFactory();

    /// <summary>
    /// Turns a wire name into its PascalCase form: "not_paid", "NOT_PAID", "notPaid" and "NotPaid"
    /// all give "NotPaid".
    /// </summary>
    public static string PascalCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length);
        foreach (string part in value.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // An all-capital part is one word ("PAID"); a mixed part keeps its inner capitals ("notPaid").
            string word = part.ToUpperInvariant() == part ? part.ToLowerInvariant() : part;
            sb.Append(char.ToUpperInvariant(word[0])).Append(word, 1, word.Length - 1);
        }

        return sb.ToString();
    }

    private sealed class WireEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(WireEnumConverter<>).MakeGenericType(typeToConvert))!;
    }

    private sealed class WireEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
                return (T)Enum.ToObject(typeof(T), reader.GetInt64());

            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException($"Expected a string or number for {typeof(T).Name}.");

            string text = reader.GetString() ?? string.Empty;
            if (long.TryParse(text, out long number))
                return (T)Enum.ToObject(typeof(T), number);

            // A comma would let Enum.TryParse combine several names into one value.
            if (!text.Contains(',') && Enum.TryParse(PascalCase(text), ignoreCase: true, out T value) && Enum.IsDefined(value))
                return value;

            // A name this side does not know yet reads as the enum's Unknown member when it has one.
            if (Enum.TryParse("Unknown", out T unknown) && Enum.IsDefined(unknown))
                return unknown;

            throw new JsonException($"'{text}' is not a {typeof(T).Name} value.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            string? name = Enum.GetName(value);
            if (name == null)
                writer.WriteNumberValue(Convert.ToInt64(value));
            else
                writer.WriteStringValue(name);
        }
    }
}
