/*
 * Hands a load-family request to Revit through PlaceRevitFamilyEvent and reports progress over the
 * WebSocket. The command is queued only if Revit accepts the raise, and the client is then told
 * RaisedEvent. On any other outcome the command is recorded in telemetry as both a failed request
 * and an exception, and the client is told FailedRaiseEvent.
 */
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Microsoft.ApplicationInsights.DataContracts;
using System.Net;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.LoadFamilies
{
    public static class LoadFamilyRequestHandler
    {
        public static async Task Handle(LoadFamilyCommand loadFamilyCommand)
        {
            ExternalEventRequest requestStatus;
            // The handler dequeues under the same lock, so it finds the command even when it runs at once.
            lock (LoadFamilyEventHandler.queue)
            {
                requestStatus = Startup.PlaceRevitFamilyEvent.Raise();
                // Enqueueing only on Accepted keeps the queue free of commands that no raised
                // event will pick up.
                if (requestStatus == ExternalEventRequest.Accepted)
                    LoadFamilyEventHandler.queue.Enqueue(loadFamilyCommand);
            }

            switch (requestStatus)
            {
                case ExternalEventRequest.Accepted:
                    // RaisedEvent only confirms the hand-off; the family load itself happens when
                    // Revit runs the event handler.
                    await WebSocketServer.SendMessage(loadFamilyCommand.Id,
                        ResponseMessageTypeIds.CommandProgress,
                        new CommandProgressPayload(CommandProgress.RaisedEvent));
                    break;
                case ExternalEventRequest.Denied:
                case ExternalEventRequest.TimedOut:
                case ExternalEventRequest.Pending:
                    // Records a request named LoadFamilyCommand that starts at Received and lasts
                    // until now, with response code "InternalServerError" and success false. For
                    // example, a command received 250 ms before the failure logs a 250 ms
                    // duration.
                    var requestTelemetry = new RequestTelemetry(nameof(LoadFamilyCommand),
                        loadFamilyCommand.Received,
                        DateTimeOffset.UtcNow - loadFamilyCommand.Received,
                        HttpStatusCode.InternalServerError.ToString(),
                        false);
                    // Both telemetry calls receive the command Id, so the request and the
                    // exception share one id.
                    TelemetryService.TrackRequest(requestTelemetry, loadFamilyCommand.Id);
                    
                    TelemetryService.TrackException(new RaiseExternalEventException(requestStatus), loadFamilyCommand.Id);
                    
                    await WebSocketServer.SendMessage(loadFamilyCommand.Id,
                        ResponseMessageTypeIds.CommandProgress,
                        new CommandProgressPayload(CommandProgress.FailedRaiseEvent));
                    break;
            }
        }
    }
}
