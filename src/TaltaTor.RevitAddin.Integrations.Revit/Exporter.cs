/*
 * Produces the JSON export for one 3D view. It resolves the view by id, collects the document's
 * levels and the elements with geometry in that view, and serializes both as an OutData object.
 * The output is indented JSON with null properties left out. An unknown view id raises
 * ExportProjectException before any collection starts.
 */
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ExportProject;
using System.Text.Json;
using System.Text.Json.Serialization;
using TaltaTor.RevitAddin.Integrations.Revit;

namespace TaltaTor.RevitAddin.Integrations.Revit
{
    public class Exporter
    {
        public static string ExportToJson(Document doc, ExportProjectCommandView view)
        {
            var revitView3d = RevitUtils.Get3dViewById(doc, view.Id) ?? throw new ExportProjectException($"View {view.Name} does not exist");
            // Levels come from the whole document rather than only the view, so a storey with no
            // visible elements is still exported.
            var levelsData = Collect.GetAllLevels(doc);
            var elementsData = Collect.GetElementsWithGeometry(doc, revitView3d);

            var outData = new OutData
            {
                BuildingStoreys = levelsData,
                Elements = elementsData
            };

            var jsonSerializerOptions = new JsonSerializerOptions()
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                WriteIndented = true,
            };

            return JsonSerializer.Serialize(outData, jsonSerializerOptions);
        }
    }
}
