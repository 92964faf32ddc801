/*
 * Keeps a client WebSocket open for the life of the add-in. It connects with Revit version
 * headers, sends the cached document state, then reads whole messages one at a time. Each message
 * is acknowledged with Received and passed to WebSocketRequestHandler. After any failure or close
 * it waits five seconds and reconnects. SetDocumentState and SendMessage use the shared static
 * client, and anything sent while no connection is open is dropped.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

public static class WebSocketServer
{
	public static readonly Uri wsUri = new Uri("ws://localhost:8080/ws");

	/// <summary>
	/// Replaced on every connection attempt and disposed when that attempt ends.
	/// </summary>
	private static ClientWebSocket wsClient;

	private static DocumentStatePayload _documentState = new DocumentStatePayload();

	public static async Task CreateWebSocketConnection(RevitProcessInfo processInfo)
	{
		AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.CurrentDomain_AssemblyResolve;

		while (true)
		{
			try
			{
				// Any exception while connecting or receiving, including a refused connection,
				// lands in the empty catch below and leads to the retry wait.
				using (wsClient = new ClientWebSocket())
				{
					wsClient.Options.SetRequestHeader("x-revit-version", processInfo.VersionNumber);
					wsClient.Options.SetRequestHeader("x-revit-version-build", processInfo.VersionBuild);
					wsClient.Options.SetRequestHeader("x-revit-language", processInfo.Language);

					await wsClient.ConnectAsync(wsUri, CancellationToken.None);
					// Sent on each reconnect, so the server gets the current state without waiting
					// for it to change.
					await SendDocumentState();

					// Longer messages arrive in chunks that are joined in messageStream; a
					// 600-byte message might be read as 256, 256 and 88 bytes.
					byte[] messageBuffer = new byte[256];
					ArraySegment<byte> messageSegment = new ArraySegment<byte>(messageBuffer);

					while (wsClient.State == WebSocketState.Open)
					{
						using var messageStream = new MemoryStream();
						WebSocketReceiveResult messageChunkResult;
						DateTimeOffset dateTimeStart = DateTimeOffset.MinValue;
						do
						{
							messageChunkResult = await wsClient.ReceiveAsync(messageSegment, CancellationToken.None);
							if (dateTimeStart == DateTimeOffset.MinValue)
							{
								dateTimeStart = DateTimeOffset.UtcNow;
							}

							if (messageChunkResult.MessageType == WebSocketMessageType.Text ||
								messageChunkResult.MessageType == WebSocketMessageType.Binary)
							{
								messageStream.Write(messageBuffer, messageSegment.Offset, messageChunkResult.Count);
							}
						} while (!messageChunkResult.EndOfMessage);

						// Close frames add nothing to the stream. Finishing the close handshake
						// leaves the inner loop, and the outer loop then reconnects.
						if (messageChunkResult.MessageType == WebSocketMessageType.Close)
						{
							await wsClient.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
							break;
						}

						var messageString = Encoding.UTF8.GetString(messageStream.ToArray());
						WebSocketRequest request = null;
						try
						{
							request = JsonSerializer.Deserialize<WebSocketRequest>(messageString);

							await SendMessage(request.Id, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(CommandProgress.Received));

							// Awaited, so the next receive starts only after this request is
							// handled.
							await WebSocketRequestHandler.Handle(request);
						}
						catch (Exception e)
						{
							// If the envelope itself failed to parse, request is null and
							// Guid.Empty is reported as the id.
							TelemetryService.TrackException(e, request?.Id ?? Guid.Empty);
							await SendMessage(request?.Id ?? Guid.Empty, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(CommandProgress.Failed));
						}
					}
				}
			}
			catch
			{
			}

			Thread.Sleep(5000);
		}
	}

	private static bool IsConnectionRefused(WebSocketException ex)
	{
		return (ex.InnerException as WebException)?.InnerException is SocketException &&
			((ex.InnerException as WebException)?.InnerException as SocketException).SocketErrorCode == SocketError.ConnectionRefused;
	}

	public static Task SetDocumentState(DocumentStatePayload documentState)
	{
		var oldDocumentState = _documentState;

		_documentState = documentState;

		// documentState must not be null, because Equals is called on it. The initial state has
		// null Views and never compares equal, so the first call always sends.
		return !_documentState.Equals(oldDocumentState) ? SendDocumentState() : Task.CompletedTask;
	}

	private static Task SendDocumentState()
	{
		// This message answers no request, so the envelope Id stays Guid.Empty.
		var payload = JsonSerializer.Serialize(_documentState, new JsonSerializerOptions { });
		var jsonResponse = JsonSerializer.Serialize(
			new WebSocketResponse
			{
				MessageTypeId = ResponseMessageTypeIds.DocumentState,
				Payload = payload
			},
			new JsonSerializerOptions { });

		return SendMessage(jsonResponse);
	}

	public static async Task SendMessage(Guid id, Guid messageTypeId, object payload)
	{
		// The payload is serialized first and embedded as a string, so receivers parse the payload
		// field a second time.
		var payloadString = JsonSerializer.Serialize(payload, new JsonSerializerOptions { });
		var message = JsonSerializer.Serialize(
			new WebSocketResponse
			{
				Id = id,
				MessageTypeId = messageTypeId,
				Payload = payloadString
			},
			new JsonSerializerOptions { });

		await SendMessage(message);
	}

	private static Task SendMessage(string message)
	{
		// wsClient is null before the first connection and not Open between attempts; in both
		// cases the message is silently dropped.
		if (wsClient?.State == WebSocketState.Open)
		{
			var messageSegment = new ArraySegment<byte>(Encoding.UTF8.GetBytes(message));
			return wsClient.SendAsync(messageSegment, WebSocketMessageType.Text, true, CancellationToken.None);
		}

		return Task.CompletedTask;
	}
}
