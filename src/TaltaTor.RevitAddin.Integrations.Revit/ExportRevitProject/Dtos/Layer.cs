/*
 * One layer of a compound structure: its function, material and thickness.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class Layer
    {
        public string Function { get; set; }
        public string Material { get; set; }
        public double Thickness { get; set; }
    }
}
