/*
 * Defines the JSON shape of a request to load a family file with chosen type names. Id and
 * Received are not serialized; Received is stamped in UTC when the object is created.
 */
using System.Text.Json.Serialization;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.LoadFamilies
{
    public class LoadFamilyCommand
    {
        [JsonIgnore]
        public Guid Id { get; set; }

        [JsonPropertyName("file_path")]
        public string FilePath { get; set; }

        [JsonPropertyName("types")]
        public IEnumerable<string> Types { get; set; }

        [JsonIgnore]
        public DateTimeOffset Received { get; set; } = DateTimeOffset.UtcNow;
    }
}
