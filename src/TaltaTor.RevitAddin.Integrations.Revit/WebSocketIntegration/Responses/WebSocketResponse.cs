/*
 * Outgoing envelope mirroring WebSocketRequest: the id of the answered request, a message type id
 * and the payload as a nested JSON string.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System;
using System.Text.Json.Serialization;

internal class WebSocketResponse
{
	[JsonPropertyName("id")]
	public Guid Id { get; set; }

	[JsonPropertyName("message_type_id")]
	public Guid MessageTypeId { get; set; }

	[JsonPropertyName("payload")]
	public string Payload { get; set; }
}
