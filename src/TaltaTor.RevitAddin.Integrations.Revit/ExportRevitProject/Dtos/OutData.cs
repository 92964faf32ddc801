/*
 * Root of the export: the building storeys and the exported elements.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class OutData
    {
        public List<LevelData> BuildingStoreys { get; set; }
        public IList<ElementData> Elements { get; set; }
    }
}
