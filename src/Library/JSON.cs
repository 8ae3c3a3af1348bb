/*
 * Turns JSON text into plain .NET objects by recursing through Decode. Objects become Hashtable,
 * arrays become ArrayList, every number becomes a double, strings stay string, true and false
 * become bool, and null stays null. Text that isn't valid JSON returns null instead of throwing,
 * so callers must check for null before casting.
 */
using System;
using System.Collections;
using System.Text.Json;

namespace Library
{
    public class JSON
    {
        public static object JsonDecode(String json)
        {
            try
            {
                // Disposing the document after Decode works because Decode copies every value out
                // of the elements into new objects before returning.
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return Decode(doc.RootElement);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object Decode(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    Hashtable table = new Hashtable();
                    foreach (JsonProperty property in e.EnumerateObject())
                        table[property.Name] = Decode(property.Value);
                    return table;
                case JsonValueKind.Array:
                    ArrayList list = new ArrayList();
                    foreach (JsonElement item in e.EnumerateArray())
                        list.Add(Decode(item));
                    return list;
                case JsonValueKind.Number:
                    return e.GetDouble();
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
