/*
 * Lets System.Text.Json read lists in either plain or reference-preserved form. The factory
 * matches List<T>, then builds a ListConverter<T> for the element type. Reading walks the reader
 * token by token. It hands each element to the serializer with the same options, so element
 * converters still apply.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TodoReminderApp.Services;

/// <summary>
/// Reads a List&lt;T&gt; sent either as a plain array or, with reference preservation, as
/// { "$id": "1", "$values": [ ... ] }; writes a plain array.
/// </summary>
public class ReferencePreservedListJsonConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
        => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(List<>);

    /// <summary>
    /// Made by reflection from the element type; for example, List&lt;int&gt; gets a
    /// ListConverter&lt;int&gt;.
    /// </summary>
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(ListConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

    private sealed class ListConverter<T> : JsonConverter<List<T>>
    {
        public override List<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            if (reader.TokenType == JsonTokenType.StartArray)
            {
                return ReadItems(ref reader, options);
            }

            // Any other token, such as a string or number, is rejected.
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException($"Unexpected token {reader.TokenType} for a list.");
            }

            var result = new List<T>();
            // Reads property names until the object ends. A "$values" array replaces the result,
            // and if it appears twice the last one wins. An object without it, such as
            // {"$ref":"1"}, yields an empty list.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var name = reader.GetString();
                reader.Read();
                if (name == "$values" && reader.TokenType == JsonTokenType.StartArray)
                {
                    result = ReadItems(ref reader, options);
                }
                else
                {
                    // Skip moves past a whole nested value. For a simple value it leaves the
                    // reader where it is, and the loop's Read moves on.
                    reader.Skip();
                }
            }

            return result;
        }

        private static List<T> ReadItems(ref Utf8JsonReader reader, JsonSerializerOptions options)
        {
            var items = new List<T>();
            // Each Read lands on an item's first token. Deserialize leaves the reader on that
            // item's last token, so the next Read reaches the next item.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                items.Add(JsonSerializer.Deserialize<T>(ref reader, options)!);
            }

            return items;
        }

        public override void Write(Utf8JsonWriter writer, List<T> value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var item in value)
            {
                JsonSerializer.Serialize(writer, item, options);
            }

            writer.WriteEndArray();
        }
    }
}
