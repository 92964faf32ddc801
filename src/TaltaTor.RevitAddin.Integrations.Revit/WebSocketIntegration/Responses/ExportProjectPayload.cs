/*
 * Status message for a project export, built through its only constructor. Project id, view and
 * status are required, and the file paths and error message default to null. With default
 * System.Text.Json options, unset fields are written as JSON null rather than left out.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Text.Json.Serialization;

internal class ExportProjectPayload
{
    public ExportProjectPayload(
        string projectId,
        string view,
        ExportProjectStatus status,
        string jsonFilePath = null,
        string projectFileName = null,
        string projectFilePath = null,
        string errorMessage = null)
    {
        ProjectId = projectId;
        View = view;
        Status = status;
        JsonFilePath = jsonFilePath;
        ProjectFileName = projectFileName;
        ProjectFilePath = projectFilePath;
        ErrorMessage = errorMessage;
    }

    [JsonPropertyName("project_id")]
    public string ProjectId { get; set; }

    [JsonPropertyName("view")]
    public string View { get; set; }

    [JsonPropertyName("status")]
    public ExportProjectStatus Status { get; set; }

    [JsonPropertyName("json_file_path")]
    public string JsonFilePath { get; set; }

    [JsonPropertyName("project_file_name")]
    public string ProjectFileName { get; set; }

    [JsonPropertyName("project_file_path")]
    public string ProjectFilePath { get; set; }

    [JsonPropertyName("error_message")]
    public string ErrorMessage { get; set; }
}
