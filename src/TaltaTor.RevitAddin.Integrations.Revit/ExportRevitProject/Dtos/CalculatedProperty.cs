/*
 * One named value in an exported element's property group; Value is untyped.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class CalculatedProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
