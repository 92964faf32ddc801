/*
 * Revit add-in entry point. On startup it adds a ribbon button, hooks document-closed,
 * document-saved-as and view-activated handlers, wraps three event handlers in Revit external
 * events, and starts the WebSocket client loop in the background. Other code raises the public
 * ExternalEvent fields so their handlers run inside Revit's API context. Shutdown does nothing.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit;

using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ExportProject;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ProcessRfa;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers;
using Utils;
using WebSocketIntegration;
using WebSocketIntegration.Responses;

public class Startup : IExternalApplication
{
    /// <summary>
    /// The handler instances are static, so each lives for the whole Revit session alongside the
    /// ExternalEvent created from it.
    /// </summary>
    static LoadFamilyEventHandler LoadFamilyEventHandler = new();

    static ExportProjectEventHandler ExportProjectEventHandler = new();

    static ProcessRfaEventHandler ProcessRfaEventHandler = new();

    public static ExternalEvent PlaceRevitFamilyEvent;
    public static ExternalEvent ExportProjectEvent;
    public static ExternalEvent ProcessRfaEvent;

    public Result OnStartup(UIControlledApplication application)
    {
        UiUtils.AddRibbonButton(application);

        application.ControlledApplication.DocumentClosed += DocumentClosedEventHandler.Handle;

        application.ControlledApplication.DocumentSavedAs += DocumentSavedAsEventHandler.Handle;

        application.ViewActivated += ViewActivatedEventHandler.Handle;

        var processInfo = new RevitProcessInfo
        {
            VersionBuild = application.ControlledApplication.VersionBuild,
            VersionNumber = application.ControlledApplication.VersionNumber,
            Language = application.ControlledApplication.Language.ToString()
        };

        // ExternalEvent.Create is called during OnStartup, where the Revit API allows it; the
        // public fields stay null until then.
        PlaceRevitFamilyEvent = ExternalEvent.Create(LoadFamilyEventHandler);
        ProcessRfaEvent = ExternalEvent.Create(ProcessRfaEventHandler);
        ExportProjectEvent = ExternalEvent.Create(ExportProjectEventHandler);

        // Started on the thread pool and not awaited: CreateWebSocketConnection never returns, so
        // awaiting it would keep OnStartup from finishing.
        _ = Task.Run(() => WebSocketServer.CreateWebSocketConnection(processInfo));

        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }
}
