/*
 * An element's exported properties, split into common and dimension lists.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class PropertyGroups
    {
        public List<CalculatedProperty> Common { get; set; }
        public List<CalculatedProperty> Dimensions { get; set; }
    }
}
