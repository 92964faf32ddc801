/*
 * Runs each job of the add-in end to end against the shared AddIn fixture. A request is sent over
 * the desktop WebSocket, Idle lets the queued Revit-side work run, and the test reads the replies
 * tagged with the request id, or with Guid.Empty for document-state pushes that answer no request.
 * The jobs covered are the connection handshake, launching the desktop program, document-state
 * reporting, family loading, project export and RFA parsing. Tests that open a document close all
 * documents at the end, so the next test starts without one. Properties and Groups flatten
 * sections of a payload into one string each for compact comparisons.
 */
using System.IO.Compression;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalCommands;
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
        // The handshake headers carry the Revit version, build and language. The first document
        // state, sent before any document is open, has a null active_document.
        Assert.Equal("2024", addIn.Desktop.Headers["x-revit-version"]);
        Assert.Equal("24.0.0.0", addIn.Desktop.Headers["x-revit-version-build"]);
        Assert.Equal("English_USA", addIn.Desktop.Headers["x-revit-language"]);
        Assert.Equal(JsonValueKind.Null, addIn.FirstDocumentState.GetProperty("active_document").ValueKind);
        // OnShutdown is expected to succeed even when given a null application.
        Assert.Equal(Result.Succeeded, new Startup().OnShutdown(null));

        var broken = addIn.Desktop.Send(RequestMessageTypeIds.ExportProject, "not json");
        // A body that isn't JSON is still acknowledged with Received before it fails.
        Assert.Equal(new[] { (int)CommandProgress.Received, (int)CommandProgress.Failed }, addIn.Progress(broken, 2));
        // Starting RFA processing with nothing queued still answers with one progress message,
        // which is read here so it isn't picked up by a later read on the shared fixture.
        addIn.Progress(addIn.Desktop.Send(RequestMessageTypeIds.StartProcessRfaFiles, "{}"), 1);
    }

    [Fact]
    public void LaunchStartsTheProgramTheSettingNamesOrFailsWithAMessage()
    {
        // Sets TALTATOR_DESKTOP_APP, runs the command and returns the result name joined to the
        // message with a space. A success with an empty message therefore reads "Succeeded ".
        string Launch(string program)
        {
            Environment.SetEnvironmentVariable("TALTATOR_DESKTOP_APP", program);
            var message = "";
            var result = new OpenDesktopAppCommand().Execute(new ExternalCommandData(addIn.UI), ref message, null);
            return result + " " + message;
        }

        Assert.Equal("Succeeded ", Launch("/bin/true"));
        // Passing null to SetEnvironmentVariable deletes the variable, and the failure message
        // then names it.
        Assert.StartsWith("Failed The environment variable TALTATOR_DESKTOP_APP", Launch(null));
        // A program that can't be started fails with some non-empty message.
        Assert.Matches("^Failed .", Launch("/no/such/program"));
    }

    [Fact]
    public void ReportsTheDocumentStateOnceWhenItChanges()
    {
        var path = Path.Combine(AddIn.CopySamples(), "project.rvt");
        addIn.UI.OpenAndActivateDocument(path);
        // Document-state pushes answer no request, so they are read under Guid.Empty.
        var state = addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value;
        Assert.Equal("project.rvt", state.GetProperty("active_document").GetString());
        // The sample project has one view, the 3D view with id 5.
        Assert.Equal("5 {3D}", string.Join(";", state.GetProperty("views").EnumerateArray().Select(v => v.GetProperty("id").GetInt64() + " " + v.GetProperty("name").GetString())));

        addIn.UI.OpenAndActivateDocument(path);
        // Reopening the same document leaves the state unchanged, so no push arrives within the
        // 1000 wait.
        Assert.Null(addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState, 1000));

        // Saving under a new name changes the active document's file name, which pushes a new
        // state.
        addIn.UI.ActiveUIDocument.Document.SaveAs(Path.ChangeExtension(path, ".copy.rvt"));
        Assert.Equal("project.copy.rvt", addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value.GetProperty("active_document").GetString());

        addIn.UI.ActiveUIDocument.Document.Close(false);
        // Closing the last document gives a null active_document and an empty views list.
        state = addIn.Next(Guid.Empty, ResponseMessageTypeIds.DocumentState).Value;
        Assert.Equal(JsonValueKind.Null, state.GetProperty("active_document").ValueKind);
        Assert.Empty(state.GetProperty("views").EnumerateArray());
    }

    [Fact]
    public void LoadsAFamilyOrOnlyItsListedTypesAndAsksToPlaceIt()
    {
        var folder = AddIn.CopySamples();
        var document = addIn.Open(Path.Combine(folder, "project.rvt"));
        // Without a types list the whole family is loaded. The request is received and raised at
        // once, then processed and succeeds after Idle.
        var whole = addIn.Desktop.Send(RequestMessageTypeIds.LoadFamily, JsonSerializer.Serialize(new { file_path = Path.Combine(folder, "table.rfa") }));
        Assert.Equal(new[] { (int)CommandProgress.Received, (int)CommandProgress.RaisedEvent }, addIn.Progress(whole, 2));
        addIn.Idle();
        Assert.Equal(new[] { (int)CommandProgress.ProcessingEvent, (int)CommandProgress.Succeeded }, addIn.Progress(whole, 2));

        // The second time, the types are in the document already; the project's own door has a "900 x 2100" too.
        var listedTypes = JsonSerializer.Serialize(new { file_path = Path.Combine(folder, "door.rfa"), types = new[] { "Catalog 800 x 2000", "900 x 2100" } });
        // Both rounds must succeed; in the second, both listed types are already in the document.
        for (var time = 0; time < 2; time++)
        {
            var listed = addIn.Desktop.Send(RequestMessageTypeIds.LoadFamily, listedTypes);
            addIn.Progress(listed, 2);
            addIn.Idle();
            Assert.Equal(new[] { (int)CommandProgress.ProcessingEvent, (int)CommandProgress.Succeeded }, addIn.Progress(listed, 2));
        }

        var symbols = new FilteredElementCollector(document.Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        // The table family brings its single type, 1600.
        Assert.Equal(new[] { "1600" }, symbols.Where(s => s.FamilyName == "table").Select(s => s.Name));
        // Only the two listed door types are loaded, not the family's other two types.
        Assert.Equal(new[] { "Catalog 800 x 2000", "900 x 2100" }, symbols.Where(s => s.FamilyName == "door").Select(s => s.Name));
        // Each successful load adds one placement request; both door loads ask to place "900 x
        // 2100".
        Assert.Equal(new[] { "table 1600", "door 900 x 2100", "door 900 x 2100" }, document.PlacementRequests.Select(s => s.FamilyName + " " + s.Name));
        addIn.CloseAll();
    }

    [Fact]
    public void ExportsTheProjectForA3dView()
    {
        var document = addIn.Open(Path.Combine(AddIn.CopySamples(), "project.rvt")).Document;
        var id = addIn.Desktop.Send(RequestMessageTypeIds.ExportProject, "{\"project_id\": \"" + Guid.NewGuid() + "\", \"view\": {\"id\": 5, \"name\": \"{3D}\"}}");
        // The export answers InProgress at once and Completed only after Idle.
        Assert.Equal((int)ExportProjectStatus.InProgress, addIn.Next(id, ResponseMessageTypeIds.ExportProject).Value.GetProperty("status").GetInt32());
        addIn.Idle();
        var payload = addIn.Next(id, ResponseMessageTypeIds.ExportProject).Value;
        Assert.Equal((int)ExportProjectStatus.Completed, payload.GetProperty("status").GetInt32());
        Assert.Equal("project.rvt", payload.GetProperty("project_file_name").GetString());
        Assert.Equal(document.PathName, payload.GetProperty("project_file_path").GetString());

        var json = JsonDocument.Parse(File.ReadAllText(payload.GetProperty("json_file_path").GetString())).RootElement;
        // Storey elevations come out in millimetres and are rounded here: 0 and 3000.
        Assert.Equal(new[] { 0.0, 3000 }, json.GetProperty("BuildingStoreys").EnumerateArray().Select(l => Math.Round(l.GetProperty("Elevation").GetDouble())));
        // ToDictionary throws on a repeated key, so this also checks that each category appears
        // only once.
        var elements = json.GetProperty("Elements").EnumerateArray().ToDictionary(e => e.GetProperty("CategoryName").GetString());
        Assert.Equal(new[] { "Walls", "Doors", "Floors" }, elements.Keys);
        var wall = elements["Walls"];
        Assert.Equal(("Basic Wall:Generic 200", "IfcWall", "Exterior wall"), (wall.GetProperty("TypeName").GetString(), wall.GetProperty("IfcObject").GetString(), wall.GetProperty("IfcObjectType").GetString()));
        Assert.Equal("Fire Rating=60 min, Function=Exterior", Properties(wall, "Common"));
        // Worked numbers in millimetres: area is 4000 × 3000 = 12,000,000, and volume is
        // 12,000,000 × 200 = 2,400,000,000.
        Assert.Equal("Volume=2400000000, Area=12000000, Thickness=200, Height=3000, Length=4000", Properties(wall, "Dimensions"));
        // The layer thicknesses 10 + 170 + 20 add up to the wall's 200 thickness.
        Assert.Equal("Finish1 Plaster 10, Structure Concrete 170, Finish2 Plaster 20", string.Join(", ", wall.GetProperty("CompoundLayerStructure").GetProperty("Layers").EnumerateArray()
            .Select(l => l.GetProperty("Function").GetString() + " " + l.GetProperty("Material").GetString() + " " + Math.Round(l.GetProperty("Thickness").GetDouble()))));
        Assert.Equal("Concrete", wall.GetProperty("Material")[0].GetString());
        var door = elements["Doors"];
        // The door's Host is the wall's IfcIdentifyer, and its Rooms list the two room ids 30 and
        // 31.
        Assert.Equal(wall.GetProperty("IfcIdentifyer").GetString(), door.GetProperty("Host").GetString());
        Assert.Equal(new[] { "30", "31" }, door.GetProperty("Rooms").EnumerateArray().Select(r => r.GetString()));
        // The volume 378,000,000 equals 2100 × 900 × 200: the height, the width and the 200 wall
        // thickness.
        Assert.Equal("Volume=378000000, Height=2100, Width=900", Properties(door, "Dimensions"));
        Assert.Equal("Fire Rating=30 min, Function=Exterior", Properties(door, "Common"));
        addIn.CloseAll();
    }

    [Fact]
    public void ParsesTheQueuedRfaFilesAndSkipsACancelledJob()
    {
        var folder = AddIn.CopySamples();
        string Files(params string[] names) => JsonSerializer.Serialize(new
        {
            job_id = Guid.NewGuid(),
            space_id = Guid.NewGuid(),
            files = names.Select(n => new { file_id = Guid.NewGuid(), file_path = Path.Combine(folder, n) }),
        });
        // Two jobs are queued, and the second is cancelled with its own enqueue body before
        // processing starts. Only the first job's two files are parsed.
        var job = Files("door.rfa", "table.rfa");
        var queued = addIn.Desktop.Send(RequestMessageTypeIds.EnqueueRfaFiles, job);
        var cancelled = Files("table.rfa");
        var cancelledId = addIn.Desktop.Send(RequestMessageTypeIds.EnqueueRfaFiles, cancelled);
        addIn.Progress(addIn.Desktop.Send(RequestMessageTypeIds.CancelProcessRfaFiles, cancelled), 1);
        addIn.Desktop.Send(RequestMessageTypeIds.StartProcessRfaFiles, "{}");

        var door = addIn.IdleUntil(queued, ResponseMessageTypeIds.RfaParse);
        Assert.True(door.GetProperty("success").GetBoolean());
        // The first file reports 1 of 2 with completed false; completed turns true only on the
        // job's last file.
        Assert.Equal((1, 2, false), (door.GetProperty("current_count").GetInt32(), door.GetProperty("total_count").GetInt32(), door.GetProperty("completed").GetBoolean()));
        var info = door.GetProperty("family_info");
        Assert.Equal(("Doors", "2024"), (info.GetProperty("category").GetString(), info.GetProperty("revit_version").GetString()));
        Assert.Equal("Other: FAMILY_HOSTING_BEHAVIOR=Wall, FAMILY_WORK_PLANE_BASED=0; Identity Data: Manufacturer=Vendor", Groups(info));
        Assert.Equal(new[] { "900 x 2100", "1000 x 2100", "Catalog 800 x 2000", "Catalog 1200 x 2100" }, info.GetProperty("types").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // types[2] is "Catalog 800 x 2000", and its width and height come out in millimetres.
        Assert.Equal("Dimensions: Width=800 mm, Height=2000 mm; Identity Data: Model=D-800", Groups(info.GetProperty("types")[2]));
        Assert.True(File.Exists(info.GetProperty("images")[0].GetProperty("file_path").GetString()));
        // The preview is a zip holding the OBJ and its MTL. The OBJ has eight vertex lines, one of
        // them at 900 50 2100.
        using (var zip = ZipFile.OpenRead(info.GetProperty("preview_filepath").GetString()))
        {
            Assert.Equal(new[] { "preview.obj", "preview.mtl" }, zip.Entries.Select(e => e.Name));
            var obj = new StreamReader(zip.Entries[0].Open()).ReadToEnd();
            Assert.Contains("v 900 50 2100", obj);
            Assert.Equal(8, obj.Split('\n').Count(l => l.StartsWith("v ")));
        }

        var table = addIn.Next(queued, ResponseMessageTypeIds.RfaParse).Value;
        Assert.Equal((2, true, "Furniture"), (table.GetProperty("current_count").GetInt32(), table.GetProperty("completed").GetBoolean(), table.GetProperty("family_info").GetProperty("category").GetString()));
        Assert.Equal(new[] { "1600" }, table.GetProperty("family_info").GetProperty("types").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // The cancelled job sends no parse result within the 1000 wait.
        Assert.Null(addIn.Next(cancelledId, ResponseMessageTypeIds.RfaParse, 1000));
    }

    /// <summary>
    /// Joins one Properties group as Name=Value pairs, skipping null entries and rounding numbers
    /// to five significant digits so that float noise in converted values doesn't reach the
    /// comparison. For example, 12000000.3 formats with G5 as "1.2E+07", which parses back to
    /// 12000000.
    /// </summary>
    static string Properties(JsonElement element, string group) => string.Join(", ", element.GetProperty("Properties").GetProperty(group).EnumerateArray()
        .Where(p => p.ValueKind != JsonValueKind.Null).Select(p => p.GetProperty("Name").GetString() + "=" + (p.GetProperty("Value").ValueKind == JsonValueKind.Number ? double.Parse(p.GetProperty("Value").GetDouble().ToString("G5")).ToString() : p.GetProperty("Value").GetString())));

    /// <summary>
    /// Joins each parameter group as "name: p=v, p=v" and separates the groups with semicolons; it
    /// is used for the family info and for each type.
    /// </summary>
    static string Groups(JsonElement owner) => string.Join("; ", owner.GetProperty("parameter_groups").EnumerateArray().Select(g =>
        g.GetProperty("name").GetString() + ": " + string.Join(", ", g.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString() + "=" + p.GetProperty("value").GetString()))));
}
