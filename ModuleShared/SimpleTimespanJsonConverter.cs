/*
 * Reads and writes SimpleTimespan as a single JSON string in d:hh:mm:ss form, so values written by
 * WriteJson parse back through TryParse.
 */
using Newtonsoft.Json;

namespace ModuleShared;

public class SimpleTimespanJsonConverter : JsonConverter<SimpleTimespan>
{
    public override SimpleTimespan ReadJson(JsonReader reader, Type objectType, SimpleTimespan existingValue,
        bool hasExistingValue,
        JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        // A number or any other non-string token is rejected here rather than converted, and a
        // malformed string fails below.
        var stringValue = reader.Value as string;
        if (stringValue == null)
        {
            throw new JsonSerializationException("Expected string value.");
        }

        if (SimpleTimespan.TryParse(stringValue, out var result))
        {
            return result;
        }

        throw new JsonSerializationException($"Unable to parse '{stringValue}' as SimpleTimespan.");
    }

    public override void WriteJson(JsonWriter writer, SimpleTimespan value, JsonSerializer serializer)
    {
        var stringValue = value.ToString();
        writer.WriteValue(stringValue);
    }
}
