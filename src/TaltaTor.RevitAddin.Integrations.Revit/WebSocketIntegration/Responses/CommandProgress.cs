/*
 * Progress stages reported for a command, from receipt and event raising to its outcome.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

public enum CommandProgress
{
    Received,
    RaisedEvent,
    FailedRaiseEvent,
    ProcessingEvent,
    Succeeded,
    Failed,
    FailedNoDocument,
    FailedLoadFamily
}
