/*
 * One exported building storey: its name, elevation, source file and IFC identifier string.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class LevelData
    {
        public string Name { get; set; }
        public double Elevation { get; set; }
        public string Filename { get; set; }
        public string IfcIdentifyer { get; set; }
    }
}
