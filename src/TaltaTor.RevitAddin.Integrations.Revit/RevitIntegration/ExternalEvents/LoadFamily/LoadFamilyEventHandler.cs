/*
 * Takes one queued load-family command per Revit external event and loads into the active document
 * either the whole family file or only the type names the command lists, using LoadFamilyService.
 * It reports progress to the command's WebSocket client before and after loading. On success it
 * focuses the Revit window and asks Revit to start placing the returned symbol. Each failure is
 * caught and handled in one of two ways. A ProcessExternalEventException is mapped to a specific
 * progress code. Any other exception is reported as a plain failure. In both cases request and
 * exception telemetry are recorded under the command id.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Enums;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.LoadFamilies;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Microsoft.ApplicationInsights.DataContracts;
using System.Collections.Concurrent;
using System.Net;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;

[Transaction(TransactionMode.Manual)]
public class LoadFamilyEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Static, so the queue is shared across handler instances; each Execute call removes at most
    /// one command.
    /// </summary>
    public static ConcurrentQueue<LoadFamilyCommand> queue = new ();
    public void Execute(UIApplication uiapp)
    {
        LoadFamilyCommand? command = null;
        FamilySymbol? familySymbol = null;
        UIDocument? uiDocument;

        try
        {
            // dequeue command
            bool result;
            lock (queue)
                result = queue.TryDequeue(out command);

            // An empty queue is raised as an exception so it takes the same reporting path as real
            // failures.
            if (!result)
                throw new ProcessExternalEventException(ProcessExternalEventError.CommandQueueEmpty);

            // get UI doc
            uiDocument = uiapp.ActiveUIDocument;
            if (uiDocument == null)
                throw new ProcessExternalEventException(ProcessExternalEventError.NoDocument);

            // Sent only after a command and an active document exist, so the client learns the
            // event reached processing.
            WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(CommandProgress.ProcessingEvent));

            // load family
            var document = uiDocument.Document;
            // A null or empty Types list loads the whole family; any listed type name switches to
            // loading only those types.
            var hasTypesToLoad = command.Types is not null && command.Types.Any();
            if (hasTypesToLoad)
            {
                familySymbol = LoadFamilyService.LoadFamilySymbols(command, document);
            }
            else
            {
                familySymbol = LoadFamilyService.LoadFamily(command, document);
            }
        }
        catch (ProcessExternalEventException ex)
        {
            HandleProcessExternalEventException(ex, command);
            return;
        }
        catch (Exception ex)
        {
            HandleGeneralException(ex, command);
            return;
        }
        
        // Reached only when the try block finished, so command, uiDocument and familySymbol are
        // all set here.
        WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(CommandProgress.Succeeded));

        // after processing everything without errors we focus revit window
        WindowsUtils.FocusRevitWindow();

        // Placement is requested last, after the success message and window focus.
        LoadFamilyService.PlaceFamilySymbol(familySymbol, uiDocument);
    }

    private void HandleProcessExternalEventException(ProcessExternalEventException ex, LoadFamilyCommand command)
    {
        // With an empty queue there is no command and no client to answer, so only the exception
        // is tracked, under a fresh Guid.
        if (ex.Error == ProcessExternalEventError.CommandQueueEmpty)
        {
            TelemetryService.TrackException(ex, Guid.NewGuid());
        }
        else
        {
            var commandProgress = CommandProgress.Failed;
            // NoDocument and FailedLoadFamily get their own progress codes; any other error value
            // falls back to Failed.
            switch(ex.Error)
            {
                case ProcessExternalEventError.NoDocument:
                    commandProgress = CommandProgress.FailedNoDocument;
                    break;
                case ProcessExternalEventError.FailedLoadFamily:
                    commandProgress = CommandProgress.FailedLoadFamily; 
                    break;
                default:
                    commandProgress = CommandProgress.Failed;
                    break;
            }

            // Duration runs from when the command was received until now; for example, received at
            // 10:00:00 and failing at 10:00:04 records 4 seconds, marked unsuccessful with
            // response code "InternalServerError".
            var requestTelemetry = new RequestTelemetry(nameof(LoadFamilyCommand),command.Received, (DateTimeOffset.UtcNow - command.Received), HttpStatusCode.InternalServerError.ToString(), false);
            TelemetryService.TrackRequest(requestTelemetry, command.Id);
            TelemetryService.TrackException(ex, command.Id);
            // send ws message
            WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(commandProgress));
        }
    }

    /// <summary>
    /// Covers every exception from Execute that is not a ProcessExternalEventException, and always
    /// reports the generic Failed code.
    /// </summary>
    private void HandleGeneralException(Exception ex, LoadFamilyCommand command)
    {
        var requestTelemetry = new RequestTelemetry(nameof(LoadFamilyCommand),command.Received, (DateTimeOffset.UtcNow - command.Received), HttpStatusCode.InternalServerError.ToString(), false);
        TelemetryService.TrackRequest(requestTelemetry, command.Id);
        TelemetryService.TrackException(ex, command.Id);
        // send ws message
        WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.CommandProgress, new CommandProgressPayload(CommandProgress.Failed));
    }

    public string GetName()
    {
        return "Load family";
    }
}
