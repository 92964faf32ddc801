/*
 * Wraps a CommandProgress value under command_progress. The server sends it as Received or Failed
 * for each request; the parameterless constructor lets deserialization create the object.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Text.Json.Serialization;

internal class CommandProgressPayload
{
    public CommandProgressPayload()
    { }

    public CommandProgressPayload(CommandProgress commandProgress)
    {
        this.CommandProgress = commandProgress;
    }

    [JsonPropertyName("command_progress")]
    public CommandProgress CommandProgress { get; set; }
}
