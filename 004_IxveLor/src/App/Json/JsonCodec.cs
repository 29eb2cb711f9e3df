using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace App.Json;

/// <summary>
/// Small JSON reader and writer for the SDK's local files (agreements, telemetry, cloud settings,
/// key cache). Reading is lenient: malformed text gives <c>null</c>, a missing member gives a null
/// value, and numbers may come as strings.
/// </summary>
internal static class JsonCodec
{
    internal enum JsonKind
    {
        Null,
        Object,
        Array,
        String,
        Number,
        Bool,
    }

    /// <summary>Parses <paramref name="json"/>; returns <c>null</c> when it is empty or not valid JSON.</summary>
    internal static JsonValue? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
            return JsonValue.From(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Builds one JSON object from the members <paramref name="build"/> adds.</summary>
    internal static string Build(Action<JsonObjectWriter> build)
    {
        using MemoryStream stream = new MemoryStream();
        using (Utf8JsonWriter json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            build(new JsonObjectWriter(json));
            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    internal sealed class JsonValue
    {
        private static readonly JsonValue NullValue = new JsonValue(JsonKind.Null, null);

        private readonly JsonKind kind;
        private readonly string? text;

        private JsonValue(JsonKind kind, string? text)
        {
            this.kind = kind;
            this.text = text;
        }

        /// <summary>Array items; <c>null</c> unless the value is an array.</summary>
        public List<JsonValue>? Items { get; private set; }

        /// <summary>Object members; <c>null</c> unless the value is an object. A repeated name keeps the last value.</summary>
        public Dictionary<string, JsonValue>? Members { get; private set; }

        internal static JsonValue From(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, JsonValue> members = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        members[property.Name] = From(property.Value);
                    }

                    return new JsonValue(JsonKind.Object, null) { Members = members };
                case JsonValueKind.Array:
                    List<JsonValue> items = new List<JsonValue>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        items.Add(From(item));
                    }

                    return new JsonValue(JsonKind.Array, null) { Items = items };
                case JsonValueKind.String:
                    return new JsonValue(JsonKind.String, element.GetString());
                case JsonValueKind.Number:
                    return new JsonValue(JsonKind.Number, element.GetRawText());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new JsonValue(JsonKind.Bool, element.GetRawText());
                default:
                    return NullValue;
            }
        }

        public JsonKind GetKind() => kind;

        public bool IsNull() => kind == JsonKind.Null;

        /// <summary>The member <paramref name="name"/>, or a null value when it is missing or this is no object.</summary>
        public JsonValue GetMember(string name)
        {
            return Members != null && Members.TryGetValue(name, out JsonValue? value) ? value : NullValue;
        }

        /// <summary>The text of a string, number or bool; <c>null</c> for null, objects and arrays.</summary>
        public string? AsString() => text;

        public bool AsBool(bool defaultValue)
        {
            return (kind == JsonKind.Bool || kind == JsonKind.String) && bool.TryParse(text, out bool value) ? value : defaultValue;
        }

        public int AsInt(int defaultValue) => AsNullableInt() ?? defaultValue;

        public int? AsNullableInt()
        {
            return IsScalarNumber() && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        }

        public long AsLong(long defaultValue)
        {
            return IsScalarNumber() && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : defaultValue;
        }

        public Guid? AsGuid()
        {
            return kind == JsonKind.String && Guid.TryParse(text, out Guid value) ? value : null;
        }

        public DateTime AsDateTime(DateTime defaultValue) => AsNullableDateTime() ?? defaultValue;

        /// <summary>An ISO 8601 date; a value with an offset is returned in UTC.</summary>
        public DateTime? AsNullableDateTime()
        {
            if (kind != JsonKind.String
                || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value))
            {
                return null;
            }

            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        }

        /// <summary>The string items of an array (other items are skipped); <c>null</c> unless this is an array.</summary>
        public List<string>? AsStringList()
        {
            if (Items == null)
            {
                return null;
            }

            List<string> list = new List<string>();
            foreach (JsonValue item in Items)
            {
                if (item.kind == JsonKind.String && item.text != null)
                {
                    list.Add(item.text);
                }
            }

            return list;
        }

        /// <summary>The integer members of an object (others are skipped); <c>null</c> unless this is an object.</summary>
        public Dictionary<string, int>? AsIntDictionary()
        {
            if (Members == null)
            {
                return null;
            }

            Dictionary<string, int> map = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, JsonValue> pair in Members)
            {
                int? value = pair.Value.AsNullableInt();
                if (value.HasValue)
                {
                    map[pair.Key] = value.Value;
                }
            }

            return map;
        }

        private bool IsScalarNumber() => kind == JsonKind.Number || kind == JsonKind.String;
    }

    /// <summary>Adds members to the object being built; a null value leaves its member out.</summary>
    internal sealed class JsonObjectWriter
    {
        private readonly Utf8JsonWriter json;

        internal JsonObjectWriter(Utf8JsonWriter json)
        {
            this.json = json;
        }

        public void AddString(string name, string? value)
        {
            if (value != null)
            {
                json.WriteString(name, value);
            }
        }

        public void AddInt(string name, int? value)
        {
            if (value.HasValue)
            {
                json.WriteNumber(name, value.Value);
            }
        }

        public void AddLong(string name, long? value)
        {
            if (value.HasValue)
            {
                json.WriteNumber(name, value.Value);
            }
        }

        public void AddGuid(string name, Guid? value)
        {
            if (value.HasValue)
            {
                json.WriteString(name, value.Value.ToString("D"));
            }
        }

        /// <summary>Writes the round-trip ("o") form; a local time is written in UTC.</summary>
        public void AddDateTime(string name, DateTime? value)
        {
            if (value.HasValue)
            {
                DateTime time = value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime() : value.Value;
                json.WriteString(name, time.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        public void AddIntMap(string name, IDictionary<string, long>? map)
        {
            if (map == null)
            {
                return;
            }

            json.WriteStartObject(name);
            foreach (KeyValuePair<string, long> pair in map)
            {
                json.WriteNumber(pair.Key, pair.Value);
            }

            json.WriteEndObject();
        }

        public void AddStrings(string name, IEnumerable<string>? values)
        {
            if (values == null)
            {
                return;
            }

            json.WriteStartArray(name);
            foreach (string value in values)
            {
                json.WriteStringValue(value);
            }

            json.WriteEndArray();
        }

        /// <summary>Writes an array of objects, one per item, each filled by <paramref name="write"/>.</summary>
        public void AddArray<T>(string name, IEnumerable<T>? items, Action<JsonObjectWriter, T> write)
        {
            if (items == null)
            {
                return;
            }

            json.WriteStartArray(name);
            foreach (T item in items)
            {
                json.WriteStartObject();
                write(this, item);
                json.WriteEndObject();
            }

            json.WriteEndArray();
        }
    }
}
