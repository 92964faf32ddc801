/*
 * One exported model element. It holds its name and its category, type and IFC-related strings,
 * its host and source file, string lists for floors, rooms and materials, its grouped properties
 * and a compound layer structure.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class ElementData
    {
        public string Name { get; set; }
        public string CategoryName { get; set; }
        public string TypeName { get; set; }
        public string IfcObjectTypeName { get; set; }
        public string IfcIdentifyer { get; set; }
        public string Host { get; set; }
        public string IfcObject { get; set; }
        public string IfcObjectType { get; set; }
        public string Filename { get; set; }
        public List<string> Floors { get; set; }
        public PropertyGroups Properties { get; set; }
        public List<string> Rooms { get; set; }
        public CompoundLayerStructure CompoundLayerStructure { get; set; }
        public List<string> Material { get; set; }
    }
}
