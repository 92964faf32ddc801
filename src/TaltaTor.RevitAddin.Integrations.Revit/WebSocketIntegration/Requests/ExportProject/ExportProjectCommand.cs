/*
 * Defines the JSON shape of a request to export a project view: a textual project_id plus the
 * view's numeric id and name. Id is not serialized and tags replies and telemetry.
 */
using System.Text.Json.Serialization;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ExportProject
{
    public class ExportProjectCommand
    {
        [JsonIgnore]
        public Guid Id { get; set; }
        
        [JsonPropertyName("project_id")]
        public string ProjectId { get; set; }
        [JsonPropertyName("view")]
        public ExportProjectCommandView View { get; set; }
    }

    public class ExportProjectCommandView
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("name")]
        public string Name { get; set; }
    }
}
