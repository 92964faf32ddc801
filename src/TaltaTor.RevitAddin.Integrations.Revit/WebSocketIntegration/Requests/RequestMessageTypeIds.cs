/*
 * Message type ids as lower-case const strings, so they can act as switch labels against the
 * lowercased Guid text in WebSocketRequestHandler.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;

internal class RequestMessageTypeIds
{
    public const string LoadFamily = "f8966c51-5271-47eb-bf37-8eb66d48a26b";
    public const string EnqueueRfaFiles = "7c49559a-4bb6-4a74-8da5-60df2351acce";
    public const string StartProcessRfaFiles = "3696b7ff-26c1-4270-9d42-a4b6c7df9463";
    public const string CancelProcessRfaFiles = "7323e701-1156-4ce7-9f51-610afa2b5d08";
    public const string ExportProject = "226f0ef8-fb47-4d70-95ab-7f4b8b49b05f";
}
