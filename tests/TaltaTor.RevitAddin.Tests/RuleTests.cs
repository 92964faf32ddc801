/*
 * Checks the rules the jobs rely on below the WebSocket layer, by calling the classes that apply
 * them on small documents. Open writes a JSON element description to a fresh temp folder as
 * test.rfa and opens it through Application.OpenDocumentFile. The tests cover the OBJ preview
 * export and material colours, parameter unit names and value formatting, category-mapping files,
 * dimension and common properties per element kind, telemetry sending, and the handlers that
 * swallow warnings and answer dialogs.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.ParseRfaTemp.ExportObj;
using TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters;
using Xunit;

namespace TaltaTor.RevitAddin.Tests;

// The rules the jobs rest on, each group through the code that applies them.
public class RuleTests
{
    static Document Open(string json)
    {
        // A new Guid folder per call keeps each document, and the obj folder and zip written
        // beside it, apart from those of other tests.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "test.rfa");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Single quotes become double quotes, so the descriptions can be written inside verbatim
        // strings.
        File.WriteAllText(path, json.Replace('\'', '"'));
        return new Application().OpenDocumentFile(path);
    }

    [Fact]
    public void ObjExporterSharesVerticesWritesEachMaterialOnceAndOffsetsUvs()
    {
        // Of the three meshes, the first two share the points (1,0,0) and (0,1,0), and the third
        // reuses (1,1,0) from the second. The first and third meshes both use material 20.
        var document = Open(@"{'elements': [{'id': 5, 'class': 'View3D'},
            {'id': 20, 'class': 'Material', 'color': [255, 0, 0]},
            {'id': 21, 'class': 'Material', 'color': [0, 0, 255], 'transparency': 50, 'appearanceAssetId': 22},
            {'id': 22, 'class': 'AppearanceAssetElement', 'diffuse': [0.2, 0.4, 0.6], 'texture': {'path': 'glass.png', 'scaleX': 0.5, 'scaleY': 0.25}},
            {'id': 30, 'class': 'Element', 'category': 'OST_GenericModel', 'meshes': [
                {'materialId': 20, 'points': [[0, 0, 0], [1, 0, 0], [0, 1, 0]], 'facets': [[0, 1, 2]], 'uvs': [[0, 0], [1, 0], [0, 1]]},
                {'materialId': 21, 'points': [[1, 0, 0], [0, 1, 0], [1, 1, 0]], 'facets': [[0, 2, 1]], 'uvs': [[0, 0], [3.280839895, 0], [0, 3.280839895]]},
                {'materialId': 20, 'points': [[1, 1, 0], [2, 1, 0], [1, 2, 0]], 'facets': [[0, 1, 2]], 'uvs': [[0, 0], [1, 0], [0, 1]]}]}]}");
        var folder = Path.Combine(Path.GetDirectoryName(document.PathName), "obj");
        Directory.CreateDirectory(folder);
        // The stale old.png and the textures.zip exist before the exporter is built. The next
        // assertion checks that building it creates no textures folder beside the document.
        File.WriteAllText(Path.Combine(folder, "old.png"), "");
        using (var zip = ZipFile.Open(Path.Combine(Path.GetDirectoryName(document.PathName), "textures.zip"), ZipArchiveMode.Create))
        {
            zip.CreateEntry("old.png");
        }

        var exporter = new ObjExporter(document, folder);
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(document.PathName), "textures")));
        new CustomExporter(document, exporter).Export((View)document.GetElement(new ElementId(5)));
        // ExportTo returns the file names it wrote: the OBJ, the MTL and the one texture, but not
        // old.png.
        Assert.Equal(new[] { "preview.obj", "preview.mtl", "glass.png" }, exporter.ExportTo());

        var obj = File.ReadAllLines(Path.Combine(folder, "preview.obj"));
        // There are six vertices, not nine, because repeated points are written once. Mesh two
        // adds only (1,1,0) as vertex 4, and mesh three adds vertices 5 and 6.
        Assert.Equal(6, obj.Count(l => l.StartsWith("v ")));
        // A material name is the transparency followed by red, green and blue in hex, with any
        // texture file appended. Transparency 50 is 0x32, so material 21 is named
        // 320000FF-glass.png. Facet [0, 2, 1] of mesh two becomes vertices 2, 4, 3 with uvs 4, 6,
        // 5.
        Assert.Equal(new[] { "usemtl 00FF0000", "f 1/1 2/2 3/3", "usemtl 320000FF-glass.png", "f 2/4 4/6 3/5", "usemtl 00FF0000", "f 4/7 5/8 6/9" },
            obj.Where(l => l.StartsWith("usemtl") || l.StartsWith("f ")));
        var uvs = obj.Where(l => l.StartsWith("vt ")).Select(l => l.Split(' ').Skip(1).Select(v => Math.Round(double.Parse(v, CultureInfo.InvariantCulture), 6)).ToArray()).ToList();
        // Worked UV: 3.280839895 feet is 1 metre, and dividing by scaleX 0.5 gives 2. The v value
        // of 3.280839895 over scaleY 0.25 gives 4.
        Assert.Equal(new[] { 2.0, 0 }, uvs[4]);
        Assert.Equal(new[] { 0.0, 4 }, uvs[5]);
        var mtl = File.ReadAllLines(Path.Combine(folder, "preview.mtl"));
        // Material 20 is used by two meshes but is defined only once in the MTL.
        Assert.Equal(new[] { "newmtl 00FF0000", "newmtl 320000FF-glass.png" }, mtl.Where(l => l.StartsWith("newmtl")));
        Assert.Contains("map_Kd glass.png", mtl);
        // Transparency 50 is written as dissolve 0.5.
        Assert.Contains("d 0.5", mtl);

        var glass = RevitViewUtils.GetMaterialColor(document, (Material)document.GetElement(new ElementId(21)));
        // The colour comes from the appearance asset's diffuse values times 255: 0.2, 0.4 and 0.6
        // give 51, 102 and 153. Material 20 has no appearance asset, so its colour isn't valid.
        Assert.Equal((51, 102, 153), (glass.Red, glass.Green, glass.Blue));
        Assert.False(RevitViewUtils.GetMaterialColor(document, (Material)document.GetElement(new ElementId(20))).IsValid);

        // The host's material 20 is red, while the linked file's material 20 is green. Only green
        // is written, so link meshes take their materials from the link document. The mesh with no
        // materialId falls back to the link's category material for OST_GenericModel, which is
        // also 20.
        var host = Open(@"{'elements': [{'id': 5, 'class': 'View3D'}, {'id': 20, 'class': 'Material', 'color': [255, 0, 0]},
            {'id': 40, 'class': 'RevitLinkInstance', 'category': 'OST_RvtLinks', 'link': 'link.rvt'}]}");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(host.PathName), "link.rvt"), @"{'categoryMaterials': {'OST_GenericModel': 20}, 'elements': [
            {'id': 20, 'class': 'Material', 'color': [0, 255, 0]}, {'id': 31, 'class': 'Element', 'category': 'OST_GenericModel', 'meshes': [
                {'materialId': 20, 'points': [[0, 0, 0], [1, 0, 0], [0, 1, 0]], 'facets': [[0, 1, 2]]}, {'points': [[0, 0, 1], [1, 0, 1], [0, 1, 1]], 'facets': [[0, 1, 2]]}]}]}".Replace('\'', '"'));
        folder = Path.Combine(Path.GetDirectoryName(host.PathName), "obj");
        exporter = new ObjExporter(host, folder);
        new CustomExporter(host, exporter).Export((View)host.GetElement(new ElementId(5)));
        exporter.ExportTo();
        Assert.Equal(new[] { "newmtl 0000FF00" }, File.ReadAllLines(Path.Combine(folder, "preview.mtl")).Where(l => l.StartsWith("newmtl")));
    }

    [Fact]
    public void ParameterServiceNamesUnitTablesAndFormatsValuesByStorageType()
    {
        // A versioned spec id still maps to its table name, and a Yes/No spec maps to an empty
        // name.
        Assert.Equal("Length", ParameterService.GetUnitTableName(new ForgeTypeId("spec:length-2.1.0")));
        Assert.Equal("Pressure", ParameterService.GetUnitTableName(SpecTypeId.PipingPressure));
        Assert.Equal("", ParameterService.GetUnitTableName(SpecTypeId.Boolean.YesNo));
        Assert.Equal("Pascal", new ParameterService().GetMetricUnitNameForUnitType("Pressure"));
        Assert.Equal("Joule per kilogram kelvin", new ParameterService().GetMetricUnitNameForUnitType("SpecificEnergy"));

        var document = new Application().OpenDocumentFile(Path.Combine(AddIn.Samples, "door.rfa"));
        var type = document.FamilyManager.Types.Single(t => t.Name == "1000 x 2100");
        // Each family parameter is read for type "1000 x 2100" by its storage type. With false as
        // the fourth argument the values come back formatted: lengths and areas with units, Yes/No
        // as a bool, an element id as that element's name, and strings unchanged.
        var values = document.FamilyManager.GetParameters().ToDictionary(p => p.Definition.Name, p => ParameterService.GetFamilyParameterValue(
            (ParameterStorageType)p.StorageType, type, p, false, document));
        Assert.Equal("1000 mm", values["Width"]);
        Assert.Equal("2.1 m²", values["Area"]);
        Assert.Equal(true, values["Has Glass"]);
        Assert.Equal("Oak", values["Frame Material"]);
        Assert.Equal("D-1000", values["Model"]);
        // With true as the fourth argument, the raw double 3.28084 comes back instead of a
        // formatted string.
        Assert.Equal(3.28084, ParameterService.GetFamilyParameterValue(ParameterStorageType.Double, type, document.FamilyManager.GetParameters()[0], true, document));

        var unhosted = Open("{'family': {'category': 'OST_GenericModel'}, 'elements': []}");
        // A Generic Model family with no host setting gives a null Host in the extracted file
        // data.
        Assert.Null(new ExtractParametersCommandHandler(true).Handle(new RevitDesignAutomationData(new Application(), unhosted, unhosted.PathName)).RevitFile.Host);
    }

    [Fact]
    public void CategoryMappingSkipsBadEntriesAndFiles()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, @"[{""built_in_category"": "" OST_Walls "", ""ifc_type"": ""IfcWall\t"", ""english_name"": ""Walls""},
            {""built_in_category"": ""OST_Walls"", ""ifc_type"": ""IfcSlab"", ""english_name"": ""Slabs""}, {""built_in_category"": ""OST_Doors""}]");
        // Keys and values are trimmed, the first entry for a key wins over the later "Slabs" one,
        // and the entry that has only a category is dropped.
        var mapping = new DictionaryForCategoryMapping().ReadJsonFileToDictionary(file);
        Assert.Equal("OST_Walls IfcWall Walls", string.Join(";", mapping.Select(m => $"{m.Key} {m.Value.IfcType} {m.Value.EnglishName}")));
        // A missing file and a file that isn't JSON both give an empty mapping.
        Assert.Empty(new DictionaryForCategoryMapping().ReadJsonFileToDictionary(file + ".missing"));
        File.WriteAllText(file, "not json");
        Assert.Empty(new DictionaryForCategoryMapping().ReadJsonFileToDictionary(file));

        // In the tab-separated rows, the # comment, the empty line, the two-column line and the
        // line with no IFC class name are all skipped. Rows shorter than seven columns get empty
        // strings for the missing trailing columns.
        File.WriteAllLines(file, new[] { "# Category\tSub", "", "Walls\t\tIfcWall\tNOTDEFINED", "Doors\tPanel\tIfcDoor\tDOOR\t-2000023\tUserType\tIfcDoorStandardCase", "Short\tline", "Lines\t\t\tNOTDEFINED" });
        var rows = new DictionaryForCategoryMapping().Mapping(file);
        Assert.Equal(new[] { "Walls||IfcWall|NOTDEFINED|||", "Doors|Panel|IfcDoor|DOOR|-2000023|UserType|IfcDoorStandardCase" },
            rows.Select(r => string.Join("|", r.Category, r.Subcategory, r.IfcClassName, r.PredefinedTypeName, r.CategoryId, r.UserDefinedType, r.IfcClassNameOptional)));
    }

    [Fact]
    public void DimensionAndCommonPropertiesFollowEachElementKind()
    {
        // Element 1 is a tetrahedron of height 2 with volume 1 × 1 × 2 / 6 = 1/3 cubic feet; its
        // type 2 has width 1 and function Exterior.
        var document = Open(@"{'elements': [
            {'id': 1, 'class': 'Wall', 'typeId': 2, 'parameters': {'WALL_IS_AUTOJOINED': true, 'WALL_USER_HEIGHT_PARAM': 1}, 'meshes': [{'points': [[0, 0, 0], [1, 0, 0], [0, 1, 0], [0, 0, 2]], 'facets': [[0, 2, 1], [0, 1, 3], [0, 3, 2], [1, 2, 3]]}]},
            {'id': 2, 'class': 'WallType', 'parameters': {'WALL_ATTR_WIDTH_PARAM': 1, 'FUNCTION_PARAM': 'Exterior'}},
            {'id': 3, 'class': 'RoofBase', 'meshes': [{'points': [[0, 0, 1], [1, 0, 1], [0, 1, 4]], 'facets': [[0, 1, 2]]}]},
            {'id': 4, 'class': 'Railing', 'parameters': {'RAILING_SYSTEM_RAIL_TOP_COMPONENT_ID_PARAM': {'id': 5}}},
            {'id': 5, 'class': 'Element', 'parameters': {'RAIL_RAILS_RAIL_HEIGHT_OFFSET_PARAM': 2}},
            {'id': 6, 'class': 'FamilyInstance', 'category': 'OST_Windows', 'typeId': 7, 'parameters': {'WINDOW_WIDTH': 2}},
            {'id': 7, 'class': 'FamilySymbol', 'parameters': {'FAMILY_WIDTH_PARAM': 1, 'DOOR_FIRE_RATING': 'EI30'}},
            {'id': 8, 'class': 'FamilyInstance', 'category': 'OST_StructuralFraming', 'typeId': 7, 'hostId': 1, 'parameters': {'STRUCTURAL_FRAME_CUT_LENGTH': 10}},
            {'id': 9, 'class': 'Stairs', 'parameters': {'STAIRS_ATTR_ACTUAL_RISE_HEIGHT': 0.5}},
            {'id': 10, 'class': 'Railing'}, {'id': 11, 'class': 'Wall', 'parameters': {'WALL_IS_AUTOJOINED': true}}]}");
        Element Get(int id) => document.GetElement(new ElementId(id));
        // Results are in millimetres, and dividing by 304.8 turns them back into the feet used in
        // the JSON. A volume is divided only once, so its expected value is 1/3 × 304.8 × 304.8.
        double? Feet(CalculatedProperty property) => property == null ? null : Math.Round((double)property.Value / 304.8, 3);

        // The expected height of 2 matches the mesh's vertical extent, not the
        // WALL_USER_HEIGHT_PARAM of 1.
        Assert.Equal(2, Feet(GetDimensionProperties.GetHeightOrDefault(Get(1))));
        // The thickness is the wall type's width of 1.
        Assert.Equal(1, Feet(GetDimensionProperties.GetThicknessOrDefault(Get(1))));
        Assert.Equal(Math.Round(1 / 3.0 * 304.8 * 304.8, 3), Feet(GetDimensionProperties.GetVolumeOrDefault(Get(1))));
        // The wall has no area value, so it gets null rather than a zero.
        Assert.Null(GetDimensionProperties.GetAreaOrDefault(Get(1)));
        // The roof's points span z from 1 to 4, so its height is 3.
        Assert.Equal(3, Feet(GetDimensionProperties.GetHeightOrDefault(Get(3))));
        // Railing 4 takes its height from the height offset of its top rail element 5. Railing 10
        // has no top rail and wall 11 has no geometry, so both give null.
        Assert.Equal(2, Feet(GetDimensionProperties.GetHeightOrDefault(Get(4))));
        Assert.Equal(0.5, Feet(GetDimensionProperties.GetHeightOrDefault(Get(9))));
        Assert.Null(GetDimensionProperties.GetHeightOrDefault(Get(10)));
        Assert.Null(GetDimensionProperties.GetHeightOrDefault(Get(11)));
        // Window 6 takes width 2 from its own WINDOW_WIDTH rather than its type's 1. Framing 8
        // takes width 1 from its type and length 10 from its cut length.
        Assert.Equal(2, Feet(GetDimensionProperties.GetWidthOrDefault(Get(6))));
        Assert.Equal(1, Feet(GetDimensionProperties.GetWidthOrDefault(Get(8))));
        Assert.Equal(10, Feet(GetDimensionProperties.GetLengthOrDefault(Get(8))));
        Assert.Null(GetDimensionProperties.GetLengthOrDefault(Get(6)));

        // The fire rating comes from the window's type, and wall 1 has none. Framing 8, hosted by
        // wall 1, gets Exterior from the wall type's function; window 6 has no host and gets null.
        Assert.Equal("EI30", GetCommonProperties.GetFireRating(Get(6)).Value);
        Assert.Null(GetCommonProperties.GetFireRating(Get(1)));
        Assert.Equal("Exterior", GetCommonProperties.GetFunction(Get(8)).Value);
        Assert.Null(GetCommonProperties.GetFunction(Get(6)));
    }

    [Fact]
    public void TelemetryGoesOutWithTheOperationIdOnlyWhereAConnectionStringIsSet()
    {
        // The private static client is reached by reflection, so its endpoint and connection
        // string can be pointed at a local listener.
        var client = (TelemetryClient)typeof(TelemetryService).GetField("telemetryClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var port = new Random().Next(20000, 30000);
        var endpoint = new HttpListener();
        endpoint.Prefixes.Add($"http://127.0.0.1:{port}/");
        endpoint.Start();
        var received = new ConcurrentQueue<string>();
        // A background loop gunzips each posted body and queues it until the listener stops.
        _ = Task.Run(() =>
        {
            while (endpoint.IsListening)
            {
                var context = endpoint.GetContext();
                received.Enqueue(new StreamReader(new GZipStream(context.Request.InputStream, CompressionMode.Decompress)).ReadToEnd());
                context.Response.Close();
            }
        });
        var id = Guid.NewGuid();
        // With only the channel endpoint set and no connection string, the tracked exception must
        // not arrive.
        client.TelemetryConfiguration.TelemetryChannel.EndpointAddress = $"http://127.0.0.1:{port}/v2/track";
        TelemetryService.TrackException(new InvalidOperationException("unsent"), id);
        client.Flush();
        Assert.DoesNotContain(received, r => r.Contains(id.ToString()));

        // Once a connection string names the local ingestion endpoint, the exception and the
        // request both go out tagged with id as ai.operation.id. The earlier "unsent" exception is
        // not sent late.
        client.TelemetryConfiguration.ConnectionString = $"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint=http://127.0.0.1:{port}/";
        TelemetryService.TrackException(new InvalidOperationException("sent"), id);
        TelemetryService.TrackRequest(new RequestTelemetry("LoadFamilyCommand", DateTimeOffset.UtcNow, TimeSpan.Zero, "500", false), id);
        client.Flush();
        var sent = string.Join("\n", received);
        Assert.Contains("\"ai.operation.id\":\"" + id + "\"", sent);
        Assert.Contains("\"message\":\"sent\"", sent);
        Assert.Contains("\"name\":\"LoadFamilyCommand\"", sent);
        Assert.DoesNotContain("unsent", sent);
        endpoint.Stop();
    }

    [Fact]
    public void WarningsAreSwallowedWithTheirElementsAndTaskDialogsAnsweredOk()
    {
        // There are four plain elements, and the failures name elements 1 and 2, element 2 again,
        // and element 3.
        var document = Open("{'elements': [{'id': 1}, {'id': 2}, {'id': 3}, {'id': 4}]}");
        var accessor = new FailuresAccessor(document, new[]
        {
            new FailureMessageAccessor(new[] { new ElementId(1), new ElementId(2) }),
            new FailureMessageAccessor(new[] { new ElementId(2) }),
            new FailureMessageAccessor(new[] { new ElementId(3) }),
        });
        // Swallowing removes every failure message and deletes elements 1, 2 and 3, leaving only
        // element 4.
        WarningSwallower.Swallow(null, new FailuresProcessingEventArgs(accessor));
        Assert.Empty(accessor.GetFailureMessages());
        Assert.Equal(new long[] { 4 }, new FilteredElementCollector(document).Select(e => e.Id.Value));

        var taskDialog = new TaskDialogShowingEventArgs("TaskDialog_Unresolved_References");
        var otherDialog = new DialogBoxShowingEventArgs("Dialog_Other");
        // The task dialog is answered Ok, while the other dialog box is left with no overridden
        // result.
        DialogSuppressor.UIApplication_DialogBoxShowing(null, taskDialog);
        DialogSuppressor.UIApplication_DialogBoxShowing(null, otherDialog);
        Assert.Equal((int)TaskDialogResult.Ok, taskDialog.OverriddenResult);
        Assert.Null(otherDialog.OverriddenResult);
    }
}
