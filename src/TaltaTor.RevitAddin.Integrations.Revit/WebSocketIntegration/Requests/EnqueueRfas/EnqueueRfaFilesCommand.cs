/*
 * Defines the JSON shape of a request to process a batch of family files for a job and space. Id
 * is excluded from JSON and is used as the id in telemetry.
 */
using System.Text.Json.Serialization;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.EnqueueRfas;

public class EnqueueRfaFilesCommand{
    [JsonIgnore]
    public Guid Id { get; set; }

    [JsonPropertyName("job_id")]
    public Guid JobId { get; set; }
    [JsonPropertyName("space_id")]
    public Guid SpaceId { get; set; }
    [JsonPropertyName("files")]
    public IList<RfaFile> Files { get; set; } = new List<RfaFile>();
}

public class RfaFile{
    [JsonPropertyName("file_id")]
    public Guid FileId { get; set; }

    [JsonPropertyName("file_path")]
    public string FilePath { get; set; }
    /// <summary>
    /// Nullable, because a file may have no accompanying type catalog.
    /// </summary>
    [JsonPropertyName("type_catalog_file_id")]
    public Guid? TypeCatalogFileId { get; set; }
}
