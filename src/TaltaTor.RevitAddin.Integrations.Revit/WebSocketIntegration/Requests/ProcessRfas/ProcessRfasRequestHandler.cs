/*
 * Keeps one CancellationTokenSource per job id in a static concurrent dictionary, so a running job
 * can be cancelled from a separate request. It also raises the ProcessRfa external event. Sources
 * are added when a job is enqueued and dropped by RemoveCancellationToken. An unknown id yields
 * CancellationToken.None, which is never cancelled.
 */
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using System.Collections.Concurrent;

namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ProcessRfas
{
    public static class ProcessRfasRequestHandler
    {
        private static ConcurrentDictionary<Guid, CancellationTokenSource> cancellationTokens = new();

        public static void Handle()
        {
            // The result of Raise is not checked, so a denied or pending raise goes unreported
            // here.
            Startup.ProcessRfaEvent.Raise();
        }

        public static void Cancel(Guid jobId)
        {
            // Cancelling an unknown or already removed job does nothing.
            if(cancellationTokens.TryGetValue(jobId, out var tokenSource))
                tokenSource.Cancel();
        }

        public static bool AddCancellationToken(Guid jobId) =>
            cancellationTokens.TryAdd(jobId, new CancellationTokenSource());

        public static CancellationToken GetCancellationToken(Guid jobId)
        {
            if(cancellationTokens.TryGetValue(jobId, out var tokenSource))
                return tokenSource.Token;
            
            return CancellationToken.None;
        }

        public static void RemoveCancellationToken(Guid jobId, Guid operationId)
        {
            // A missing entry is only logged under the given operationId; nothing is thrown.
            if(!cancellationTokens.TryRemove(jobId, out _))
                TelemetryService.TrackException(new InvalidOperationException($"Unable to remove CancellationToken for job {jobId}"), operationId);
        }
    }
}
