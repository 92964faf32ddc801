/*
 * An element's exported layers, with their count and the structural-material and variable-layer
 * index values.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos
{
    public class CompoundLayerStructure
    {
        public int LayerCount { get; set; }
        public int StructuralMaterialIndex { get; set; }
        public int VariableLayerIndex { get; set; }
        public List<Layer> Layers { get; set; }
    }
}
