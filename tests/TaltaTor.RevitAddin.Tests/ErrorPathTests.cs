/*
 * Drives the add-in's failure paths through the shared AddIn fixture. Requests go out over the
 * desktop WebSocket, Idle lets the queued Revit-side work run, and the test reads back the
 * progress codes or response payloads tagged with each request's id. The tests assert which
 * failure code or error text each job reports: family loads with no open document, with a load
 * already pending or with a missing file; a project export with no document or an unknown view;
 * and an RFA parse of an unreadable file.
 */
using System.Text.Json;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Xunit;

namespace TaltaTor.RevitAddin.Tests;

/// <summary>
/// The collection hands every test the same AddIn fixture, so tests that open documents close them
/// all at the end.
/// </summary>
[Collection(nameof(AddIn))]
public class ErrorPathTests
{
    readonly AddIn addIn;

    public ErrorPathTests(AddIn addIn)
    {
        this.addIn = addIn;
    }

    [Fact]
    public void LoadFamilyReportsEachFailure()
    {
        var folder = AddIn.CopySamples();
        Guid Load(string file) => addIn.Desktop.Send(RequestMessageTypeIds.LoadFamily, JsonSerializer.Serialize(new { file_path = Path.Combine(folder, file) }));

        // Both loads are sent before any document is open. The first is accepted and raises the
        // event, but the second can't raise one, because the first stays pending until Idle runs.
        var noDocument = Load("door.rfa");
        var pending = Load("door.rfa");
        Assert.Equal(new[] { (int)CommandProgress.Received, (int)CommandProgress.RaisedEvent }, addIn.Progress(noDocument, 2));
        Assert.Equal(new[] { (int)CommandProgress.Received, (int)CommandProgress.FailedRaiseEvent }, addIn.Progress(pending, 2));
        addIn.Idle();
        // The missing document is only discovered when Idle handles the pending event.
        Assert.Equal(new[] { (int)CommandProgress.FailedNoDocument }, addIn.Progress(noDocument, 1));

        var document = addIn.Open(Path.Combine(folder, "project.rvt"));
        var missing = Load("missing.rfa");
        // Consumes Received and RaisedEvent, so the read after Idle sees only what the handler
        // reported.
        addIn.Progress(missing, 2);
        addIn.Idle();
        Assert.Equal(new[] { (int)CommandProgress.ProcessingEvent, (int)CommandProgress.FailedLoadFamily }, addIn.Progress(missing, 2));
        // A failed load asks for no placement.
        Assert.Empty(document.PlacementRequests);
        addIn.CloseAll();
    }

    [Fact]
    public void ExportProjectReportsAnUnknownViewAndAMissingDocument()
    {
        Guid Export() => addIn.Desktop.Send(RequestMessageTypeIds.ExportProject, "{\"project_id\": \"p\", \"view\": {\"id\": 99, \"name\": \"Nope\"}}");
        var noDocument = Export();
        // The first reply is sent on receipt; the error status only arrives after Idle.
        addIn.Next(noDocument, ResponseMessageTypeIds.ExportProject);
        addIn.Idle();
        Assert.Equal((int)ExportProjectStatus.Error, addIn.Next(noDocument, ResponseMessageTypeIds.ExportProject).Value.GetProperty("status").GetInt32());

        addIn.Open(Path.Combine(AddIn.CopySamples(), "project.rvt"));
        var unknownView = Export();
        addIn.Next(unknownView, ResponseMessageTypeIds.ExportProject);
        addIn.Idle();
        var payload = addIn.Next(unknownView, ResponseMessageTypeIds.ExportProject).Value;
        Assert.Equal((int)ExportProjectStatus.Error, payload.GetProperty("status").GetInt32());
        // The error text names the view by the name given in the request.
        Assert.Equal("View Nope does not exist", payload.GetProperty("error_message").GetString());
        addIn.CloseAll();
    }

    [Fact]
    public void ABrokenRfaFileGivesItsError()
    {
        var folder = AddIn.CopySamples();
        File.WriteAllText(Path.Combine(folder, "broken.rfa"), "not a family");
        var queued = addIn.Desktop.Send(RequestMessageTypeIds.EnqueueRfaFiles, JsonSerializer.Serialize(new
        {
            job_id = Guid.NewGuid(),
            files = new[] { new { file_id = Guid.NewGuid(), file_path = Path.Combine(folder, "broken.rfa") } },
        }));
        addIn.Desktop.Send(RequestMessageTypeIds.StartProcessRfaFiles, "{}");
        var payload = addIn.IdleUntil(queued, ResponseMessageTypeIds.RfaParse);
        // A file that isn't a family still finishes its one-file job: completed is true while
        // success is false, and the error carries an exception type and a message.
        Assert.False(payload.GetProperty("success").GetBoolean());
        Assert.True(payload.GetProperty("completed").GetBoolean());
        Assert.NotEmpty(payload.GetProperty("error").GetProperty("exception_type").GetString());
        Assert.NotEmpty(payload.GetProperty("error").GetProperty("message").GetString());
    }
}
