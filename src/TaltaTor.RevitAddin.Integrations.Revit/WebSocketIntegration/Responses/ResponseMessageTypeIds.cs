/*
 * Type ids set on outgoing WebSocketResponse messages. Because they are parsed Guids, the
 * upper-case text compares the same as lower case.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

internal class ResponseMessageTypeIds
{
    public static readonly Guid CommandProgress = new Guid("BD071504-BC41-4EF0-A5EB-64C916503CEB");
    public static readonly Guid DocumentState = new Guid("c46c5d83-e3ed-4f18-b538-546793c9fa15");
    public static readonly Guid RfaParse = new Guid("7f954313-7209-40f4-b0c8-58c548375c61");
    public static readonly Guid ExportProject = new Guid("4c372e03-c33c-4e44-93f4-40e44576aac2");
}
