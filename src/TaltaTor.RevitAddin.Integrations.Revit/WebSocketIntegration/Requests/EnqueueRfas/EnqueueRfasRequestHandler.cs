/*
 * Registers a cancellation source for the job and puts the command on
 * ProcessRfaEventHandler.Queue. It does not raise the external event;
 * ProcessRfasRequestHandler.Handle does that.
 */
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ProcessRfa;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ProcessRfas;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.EnqueueRfas
{
    public static class EnqueueRfasRequestHandler
    {
        public static void Handle(EnqueueRfaFilesCommand command)
        {
            // A duplicate job id makes the add fail. The failure is only logged, and the command
            // is still queued, so it shares the existing token for that job.
            if(!ProcessRfasRequestHandler.AddCancellationToken(command.JobId))
                TelemetryService.TrackException(new InvalidOperationException($"Unable to add cancellationtoken for job {command.JobId}"), command.Id);

            ProcessRfaEventHandler.Queue.Enqueue(command);
        }
    }
}
