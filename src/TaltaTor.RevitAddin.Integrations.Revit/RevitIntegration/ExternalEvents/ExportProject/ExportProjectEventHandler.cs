/*
 * Runs a queued export request inside a Revit external event. It takes one command from the shared
 * static queue, exports the active document for the command's view to JSON and writes it to the
 * temp folder, named by project id. It then tells the client over the WebSocket server whether the
 * export completed or failed. A command must be in the queue when the event runs, since each
 * Execute consumes at most one.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Enums;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ExportProject;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using System.Collections.Concurrent;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ExportProject;

[Transaction(TransactionMode.Manual)]
public class ExportProjectEventHandler : IExternalEventHandler
{
    public static ConcurrentQueue<ExportProjectCommand> queue = new();

    public void Execute(UIApplication uiapp)
    {
        ExportProjectCommand command;
        bool dequeued;
        lock (queue)
            dequeued = queue.TryDequeue(out command);

        if (!dequeued)
        {
            // An empty queue means the event ran with no pending command, so there is no command
            // id to reply to; only telemetry records it, under a fresh id.
            TelemetryService.TrackException(new ProcessExternalEventException(ProcessExternalEventError.CommandQueueEmpty), Guid.NewGuid());
            return;
        }

        try
        {
            var document = uiapp.ActiveUIDocument?.Document;
            if (document == null)
            {
                WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.ExportProject,
                    new ExportProjectPayload(command.ProjectId, command.View.Name, ExportProjectStatus.Error));
                return;
            }

            var json = Exporter.ExportToJson(document, command.View);
            // A second export for the same project id overwrites the earlier file.
            var jsonPath = Path.Combine(Path.GetTempPath(), command.ProjectId + ".json");
            File.WriteAllText(jsonPath, json);

            WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.ExportProject,
                new ExportProjectPayload(command.ProjectId, command.View.Name, ExportProjectStatus.Completed,
                    jsonPath, Path.GetFileName(document.PathName), document.PathName));
        }
        catch (Exception ex)
        {
            // Any export or write failure is logged under the command's id and still answered with
            // an Error payload carrying the exception message.
            TelemetryService.TrackException(ex, command.Id);
            WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.ExportProject,
                new ExportProjectPayload(command.ProjectId, command.View.Name, ExportProjectStatus.Error, errorMessage: ex.Message));
        }
    }

    public string GetName()
    {
        return "Export project";
    }
}
