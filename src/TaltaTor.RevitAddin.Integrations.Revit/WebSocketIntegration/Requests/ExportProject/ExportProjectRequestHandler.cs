/*
 * Hands an export request to Revit through the ExportProject external event and reports the
 * outcome over the WebSocket. The command is queued only when Revit accepts the raise, and the
 * client then receives an InProgress status. Any other raise result is logged to telemetry as an
 * exception, reported to the client as Error, and nothing is queued.
 */
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ExportProject;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ExportProject
{
    internal class ExportProjectRequestHandler
    {
        public static async Task Handle(ExportProjectCommand exportProjectCommand)
        {
            ExternalEventRequest requestStatus;
            // The handler dequeues under the same lock, so it finds the command even when it runs at once.
            lock (ExportProjectEventHandler.queue)
            {
                requestStatus = Startup.ExportProjectEvent.Raise();
                // Enqueueing only on Accepted keeps the queue free of commands that no raised
                // event will pick up.
                if (requestStatus == ExternalEventRequest.Accepted)
                    ExportProjectEventHandler.queue.Enqueue(exportProjectCommand);
            }

            // C# does not allow await inside a lock, so the raise result is captured first and
            // replies are sent after the lock is released.
            switch (requestStatus)
            {
                case ExternalEventRequest.Accepted:
                    // InProgress only acknowledges the hand-off; the trailing nulls leave the
                    // remaining payload fields empty for this status.
                    await WebSocketServer.SendMessage(exportProjectCommand.Id,
                        ResponseMessageTypeIds.ExportProject,
                        new ExportProjectPayload(exportProjectCommand.ProjectId,
                            exportProjectCommand.View.Name,
                            ExportProjectStatus.InProgress,
                            null, null, null, null));
                    break;

                // Denied, TimedOut and Pending are all treated as failure. Even when an earlier
                // raise is still pending, this command was not queued, so it is not processed.
                case ExternalEventRequest.Denied:
                case ExternalEventRequest.TimedOut:
                case ExternalEventRequest.Pending:
                    TelemetryService.TrackException(new RaiseExternalEventException(requestStatus),
                        exportProjectCommand.Id);

                    await WebSocketServer.SendMessage(exportProjectCommand.Id,
                        ResponseMessageTypeIds.ExportProject,
                        new ExportProjectPayload(exportProjectCommand.ProjectId,
                            exportProjectCommand.View.Name,
                            ExportProjectStatus.Error,
                            null, null, null, null));
                    break;
            }
        }
    }
} 
