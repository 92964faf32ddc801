/*
 * One request row mapping a category and subcategory, by name and id, to an IFC class, a
 * predefined type, a user-defined type and an optional class name.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.Ifc
{
    public class IfcMapping
    {
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string IfcClassName { get; set; }
        public string PredefinedTypeName { get; set; }
        public string CategoryId { get; set; }
        public string UserDefinedType { get; set; }
        public string IfcClassNameOptional { get; set; }
    }
}
