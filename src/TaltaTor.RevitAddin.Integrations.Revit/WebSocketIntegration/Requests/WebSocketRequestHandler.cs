/*
 * Routes a parsed envelope by its message type id. For each known type it deserializes the nested
 * JSON payload into that type's command, copies the envelope id onto the command and calls the
 * matching request handler. An unknown id matches no case and is ignored. Deserialization errors,
 * and a null result that makes the Id assignment throw, propagate to the caller, which reports a
 * failure.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;

using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.EnqueueRfas;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ExportProject;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.LoadFamilies;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ProcessRfas;
using System.Text.Json;

public static class WebSocketRequestHandler
{
    public static async Task Handle(WebSocketRequest request)
    {
        // Guid.ToString() gives the lower-case hyphenated form, which lines up with the lower-case
        // constants; ToLower keeps the match independent of letter case.
        switch (request.MessageTypeId.ToString().ToLower())
        {
            case RequestMessageTypeIds.LoadFamily:
                var loadFamilyCommand = JsonSerializer.Deserialize<LoadFamilyCommand>(request.Payload);
                loadFamilyCommand.Id = request.Id;
                await LoadFamilyRequestHandler.Handle(loadFamilyCommand);
                break;
            case RequestMessageTypeIds.EnqueueRfaFiles:
                var enqueueRfasCommand = JsonSerializer.Deserialize<EnqueueRfaFilesCommand>(request.Payload);
                enqueueRfasCommand.Id = request.Id;
                EnqueueRfasRequestHandler.Handle(enqueueRfasCommand);
                break;
            case RequestMessageTypeIds.StartProcessRfaFiles:
                // Start takes no payload, so nothing is deserialized for it.
                ProcessRfasRequestHandler.Handle();
                break;
            case RequestMessageTypeIds.CancelProcessRfaFiles:
                var cancelProcessRfasCommand = JsonSerializer.Deserialize<CancelProcessRfasCommand>(request.Payload);
                cancelProcessRfasCommand.Id = request.Id;
                ProcessRfasRequestHandler.Cancel(cancelProcessRfasCommand.JobId);
                break;
            case RequestMessageTypeIds.ExportProject:
                var exportProjectCommand = JsonSerializer.Deserialize<ExportProjectCommand>(request.Payload);
                exportProjectCommand.Id = request.Id;
                await ExportProjectRequestHandler.Handle(exportProjectCommand);
                break;
        }
    }
}
