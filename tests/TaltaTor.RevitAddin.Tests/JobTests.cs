using System.IO.Compression;
using System.Text.Json;
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Xunit;

namespace TaltaTor.RevitAddin.Tests;

// One test a job of shared/jobs.md, through the WebSocket.
[Collection(nameof(AddIn))]
public class JobTests
{
    readonly AddIn addIn;

    public JobTests(AddIn addIn)
    {
        this.addIn = addIn;
    }

    [Fact]
    public void ConnectsWithTheRevitHeadersAndSendsTheDocumentState()
    {
        Assert.Equal("2024", addIn.Desktop.Headers["x-revit-version"]);
        Assert.Equal("24.0.0.0", addIn.Desktop.Headers["x-revit-version-build"]);
        Assert.Equal("English_USA", addIn.Desktop.Headers["x-revit-language"]);
        Assert.Equal(JsonValueKind.Null, addIn.FirstDocumentState.GetProperty("active_document").ValueKind);
    }

    [Fact]
    public void ReportsTheDocumentStateOnceWhenItChanges()
    {
        var path = Path.Combine(AddIn.CopySamples(), "project.rvt");
        addIn.UI.OpenAndActivateDocument(path);
        var state = addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value;
        Assert.Equal("project.rvt", state.GetProperty("active_document").GetString());
        Assert.Equal("5 {3D}", string.Join(";", state.GetProperty("views").EnumerateArray().Select(v => v.GetProperty("id").GetInt64() + " " + v.GetProperty("name").GetString())));

        addIn.UI.OpenAndActivateDocument(path);
        Assert.Null(addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState, 1000));

        addIn.UI.ActiveUIDocument.Document.SaveAs(Path.ChangeExtension(path, ".copy.rvt"));
        Assert.Equal("project.copy.rvt", addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value.GetProperty("active_document").GetString());

        addIn.UI.ActiveUIDocument.Document.Close(false);
        state = addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value;
        Assert.Equal(JsonValueKind.Null, state.GetProperty("active_document").ValueKind);
        Assert.Empty(state.GetProperty("views").EnumerateArray());
    }

    [Fact]
    public void LoadsAFamilyOrOnlyItsListedTypesAndAsksToPlaceIt()
    {
        var folder = AddIn.CopySamples();
        var document = addIn.Open(Path.Combine(folder, "project.rvt"));
        var whole = addIn.Desktop.Send(RequestMessageTypeIds.LoadFamily, JsonSerializer.Serialize(new { file_path = Path.Combine(folder, "table.rfa") }));
        Assert.Equal(new[] { (int)CommandProgress.Received, (int)CommandProgress.RaisedEvent }, addIn.Progress(whole, 2));
        addIn.Idle();
        Assert.Equal(new[] { (int)CommandProgress.ProcessingEvent, (int)CommandProgress.Succeeded }, addIn.Progress(whole, 2));

        var listed = addIn.Desktop.Send(RequestMessageTypeIds.LoadFamily, JsonSerializer.Serialize(new { file_path = Path.Combine(folder, "door.rfa"), types = new[] { "Catalog 800 x 2000", "1000 x 2100" } }));
        addIn.Progress(listed, 2);
        addIn.Idle();
        Assert.Equal(new[] { (int)CommandProgress.ProcessingEvent, (int)CommandProgress.Succeeded }, addIn.Progress(listed, 2));

        var symbols = new FilteredElementCollector(document.Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        Assert.Equal(new[] { "1600" }, symbols.Where(s => s.FamilyName == "table").Select(s => s.Name));
        Assert.Equal(new[] { "Catalog 800 x 2000", "1000 x 2100" }, symbols.Where(s => s.FamilyName == "door").Select(s => s.Name));
        Assert.Equal(new[] { "1600", "1000 x 2100" }, document.PlacementRequests.Select(s => s.Name));
        addIn.CloseAll();
    }

    [Fact]
    public void ExportsTheProjectForA3dView()
    {
        var document = addIn.Open(Path.Combine(AddIn.CopySamples(), "project.rvt")).Document;
        var id = addIn.Desktop.Send(RequestMessageTypeIds.ExportProject, "{\"project_id\": \"" + Guid.NewGuid() + "\", \"view\": {\"id\": 5, \"name\": \"{3D}\"}}");
        Assert.Equal((int)ExportProjectStatus.InProgress, addIn.Next(id, ResponseMessageTypeIds.ExportProject).Value.GetProperty("status").GetInt32());
        addIn.Idle();
        var payload = addIn.Next(id, ResponseMessageTypeIds.ExportProject).Value;
        Assert.Equal((int)ExportProjectStatus.Completed, payload.GetProperty("status").GetInt32());
        Assert.Equal("project.rvt", payload.GetProperty("project_file_name").GetString());
        Assert.Equal(document.PathName, payload.GetProperty("project_file_path").GetString());

        var json = JsonDocument.Parse(File.ReadAllText(payload.GetProperty("json_file_path").GetString())).RootElement;
        File.WriteAllText("/tmp/export.json", json.ToString());
        addIn.CloseAll();
    }
}
