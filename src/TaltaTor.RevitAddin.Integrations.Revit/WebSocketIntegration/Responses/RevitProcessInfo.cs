/*
 * Revit version number, build and language, filled in OnStartup and sent as request headers on
 * every connection attempt.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Text.Json.Serialization;

public class RevitProcessInfo
{
    [JsonPropertyName("revit_version_number")]
    public string VersionNumber { get; set; }

    [JsonPropertyName("revit_version_build")]
    public string VersionBuild { get; set; }

    [JsonPropertyName("revit_language")]
    public string Language { get; set; }
}
