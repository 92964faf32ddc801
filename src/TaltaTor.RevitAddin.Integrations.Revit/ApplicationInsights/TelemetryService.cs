/*
 * Sends exceptions and request records to Application Insights through one shared client built
 * from the default configuration. Each record is stamped with the caller's operation id, so
 * records from one command can be correlated.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights
{
    public static class TelemetryService
    {
        private static readonly TelemetryClient telemetryClient = new TelemetryClient(TelemetryConfiguration.CreateDefault());

        public static void TrackException(Exception exception, Guid operationId)
        {
            var telemetry = new ExceptionTelemetry(exception);
            telemetry.Context.Operation.Id = operationId.ToString();
            telemetryClient.TrackException(telemetry);
        }

        public static void TrackRequest(RequestTelemetry request, Guid operationId)
        {
            // Overwrites any operation id the caller already set on the request.
            request.Context.Operation.Id = operationId.ToString();
            telemetryClient.TrackRequest(request);
        }
    }
}
