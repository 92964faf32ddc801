/*
 * Incoming envelope: request id, message type id, and a payload string of nested JSON that
 * WebSocketRequestHandler deserializes per type.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;

using System;
using System.Text.Json.Serialization;

public class WebSocketRequest
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("message_type_id")]
    public Guid MessageTypeId { get; set; }

    [JsonPropertyName("payload")]
    public string Payload { get; set; }
}
