/*
 * Builds one shared fixture: a Revit Application wired to the add-in's document and view event
 * handlers and its three external events, and a WebSocket connection from the add-in to the
 * DesktopAppServer. Tests act on the host through UI, Open and CloseAll, run the add-in's queued
 * work through Idle or IdleUntil, and read what the add-in sends through Next, which matches
 * messages by id and message type id. Desktop is started before the connection task is launched,
 * and the constructor blocks until the first document-state message arrives, so tests begin with
 * the add-in already connected.
 */
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using DesktopApp;
using TaltaTor.RevitAddin.Integrations.Revit;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ExportProject;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ProcessRfa;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Xunit;

namespace TaltaTor.RevitAddin.Tests;

/// <summary>
/// xUnit creates one AddIn for all test classes in this collection and disposes it after the last
/// of them, so they share one server, one connection and one Application.
/// </summary>
[CollectionDefinition(nameof(AddIn))]
public class AddInCollection : ICollectionFixture<AddIn>
{
}

// The add-in joined to a host and to the desktop-app stand-in as Startup.OnStartup joins them, past
// its first line (the ribbon's WPF images, which don't load under Mono).
public sealed class AddIn : IDisposable
{
    /// <summary>
    /// The samples folder next to the test assembly; CopySamples copies from here so tests don't
    /// change the originals.
    /// </summary>
    public static readonly string Samples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");

    public AddIn()
    {
        Desktop.Start();
        var application = new UIControlledApplication(Application);
        application.ControlledApplication.DocumentClosed += DocumentClosedEventHandler.Handle;
        application.ControlledApplication.DocumentSavedAs += DocumentSavedAsEventHandler.Handle;
        application.ViewActivated += ViewActivatedEventHandler.Handle;
        var processInfo = new RevitProcessInfo
        {
            VersionBuild = application.ControlledApplication.VersionBuild,
            VersionNumber = application.ControlledApplication.VersionNumber,
            Language = application.ControlledApplication.Language.ToString()
        };
        Startup.PlaceRevitFamilyEvent = ExternalEvent.Create(new LoadFamilyEventHandler());
        Startup.ProcessRfaEvent = ExternalEvent.Create(new ProcessRfaEventHandler());
        Startup.ExportProjectEvent = ExternalEvent.Create(new ExportProjectEventHandler());
        // Not awaited: the connection runs in the background while the constructor waits below for
        // its first message.
        _ = Task.Run(() => WebSocketServer.CreateWebSocketConnection(processInfo));
        // Guid.Empty is the id of unsolicited document-state messages; if none comes within 15
        // seconds, .Value throws and the fixture cannot be built.
        FirstDocumentState = Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value;
    }

    public Application Application { get; } = new Application();

    /// <summary>
    /// A new UIApplication on each access, but ActiveUIDocument is cached on the document, so
    /// repeated calls give the same UIDocument.
    /// </summary>
    public UIApplication UI => new UIApplication(Application);

    public DesktopAppServer Desktop { get; } = new DesktopAppServer();

    public JsonElement FirstDocumentState { get; }

    // The payload of the next message with this id and type; null when none comes in time.
    public JsonElement? Next(Guid id, Guid messageTypeId, int milliseconds = 15000)
    {
        var message = Desktop.WaitForMessage(m =>
        {
            var root = JsonDocument.Parse(m).RootElement;
            return root.GetProperty("id").GetGuid() == id && root.GetProperty("message_type_id").GetGuid() == messageTypeId;
        }, TimeSpan.FromMilliseconds(milliseconds));
        // The payload property holds JSON as a string, so it is parsed a second time to give an
        // element.
        return message == null ? null : JsonDocument.Parse(JsonDocument.Parse(message).RootElement.GetProperty("payload").GetString()).RootElement;
    }

    public int[] Progress(Guid id, int count)
    {
        // Reads count progress messages in the order they arrive, for example [10, 50, 100] when
        // count is 3; if one is missing, .Value throws after its 15-second wait.
        return Enumerable.Range(0, count).Select(_ => Next(id, ResponseMessageTypeIds.CommandProgress).Value.GetProperty("command_progress").GetInt32()).ToArray();
    }

    public Autodesk.Revit.UI.UIDocument Open(string path)
    {
        var document = UI.OpenAndActivateDocument(path);
        // Waits up to 2 seconds for the document-state message the activation causes; the result
        // is ignored.
        Next(Guid.Empty, ResponseMessageTypeIds.DocumentState, 2000);
        return document;
    }

    // Runs the raised external events, as the host does in its idle time.
    public void Idle() => ExternalEvent.RunQueued(UI);

    // Idles until the message comes: a request's event is raised after its Received is sent.
    public JsonElement IdleUntil(Guid id, Guid messageTypeId)
    {
        // Up to 151 rounds of 100 ms each, about 15 seconds in all; if the last round still finds
        // nothing, payload.Value throws.
        for (var tries = 0; ; tries++)
        {
            Idle();
            var payload = Next(id, messageTypeId, 100);
            if (payload != null || tries == 150)
            {
                return payload.Value;
            }
        }
    }

    // A copy of the samples in a folder of its own.
    public static string CopySamples()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(Samples))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        return folder;
    }

    public void CloseAll()
    {
        // Each Close(false) closes without saving; the loop ends once no document is active.
        while (UI.ActiveUIDocument is UIDocument document)
        {
            document.Document.Close(false);
        }

        // Waits up to 2 seconds for the document-state message sent after the closing; the result
        // is ignored.
        Next(Guid.Empty, ResponseMessageTypeIds.DocumentState, 2000);
    }

    public void Dispose() => Desktop.Stop();
}
