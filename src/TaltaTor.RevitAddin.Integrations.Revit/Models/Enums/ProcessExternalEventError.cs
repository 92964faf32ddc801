namespace TaltaTor.RevitAddin.Integrations.Revit.Models.Enums
{
    /// <summary>
    /// Errors of processing an external event.
    /// </summary>
    internal enum ProcessExternalEventError
    {
        CommandQueueEmpty,
        NoDocument,
        FailedLoadFamily
    }
}
