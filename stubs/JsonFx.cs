// Stand-in for JsonFx's JsonReader (JsonFx is not served by NuGet): System.Text.Json parses, and the values
// come back as JsonFx gives them: an object as Dictionary<string, object>, true and false as bool, a string as string.
using System.Collections.Generic;
using System.Text.Json;

namespace JsonFx.Json {
    public class JsonReader {
        public static object Deserialize(string value) {
            using(JsonDocument document = JsonDocument.Parse(value)) {
                return ToObject(document.RootElement);
            }
        }

        private static object ToObject(JsonElement element) {
            switch(element.ValueKind) {
                case JsonValueKind.Object:
                    Dictionary<string, object> members = new Dictionary<string, object>();
                    foreach(JsonProperty property in element.EnumerateObject())
                        members[property.Name] = ToObject(property.Value);
                    return members;
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.String: return element.GetString();
                // A number or an array gives null here, unlike JsonFx, which returns its value.
                default: return null;
            }
        }
    }
}
