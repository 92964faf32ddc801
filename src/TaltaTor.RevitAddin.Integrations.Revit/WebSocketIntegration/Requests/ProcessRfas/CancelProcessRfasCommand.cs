/*
 * Cancel request naming a job id; Id is not read from JSON but copied from the envelope.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ProcessRfas;

using System;
using System.Text.Json.Serialization;

public class CancelProcessRfasCommand
{
    [JsonIgnore]
    public Guid Id { get; set; }

    [JsonPropertyName("job_id")]
    public Guid JobId { get; set; }
}
