/*
 * State of a project export as reported in its response payload.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

public enum ExportProjectStatus
{
    InProgress,
    Completed,
    Error
}
