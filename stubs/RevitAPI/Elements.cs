/*
 * Stand-in of the Revit API (not Autodesk's code): elements, read from a document file's
 * "elements" (see Document.cs for the form). Geometry is derived from an element's "meshes".
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long id)
        {
            Value = id;
        }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        internal JsonElement data;
        internal readonly List<Parameter> parameters = new List<Parameter>();
        internal readonly List<Mesh> meshes = new List<Mesh>();
        string name;
        string uniqueId;

        internal Element()
        {
        }

        public Document Document { get; private set; }

        public ElementId Id { get; internal set; }

        public string Name
        {
            get => name ?? Document?.GetElement(TypeId)?.Name ?? "";
            internal set => name = value;
        }

        /// <summary>
        /// Without a "uniqueId" entry this stub builds the id from the document title and the
        /// decimal id, e.g. "Model-00000042" for id 42 in a document titled Model. Revit's unique
        /// ids are GUID-based strings and do not depend on the title.
        /// </summary>
        public string UniqueId => uniqueId ?? $"{Document.Title}-{Id.Value:D8}";

        public Category Category { get; internal set; }

        public ElementId LevelId { get; private set; } = ElementId.InvalidElementId;

        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        internal virtual void Load(Document document, JsonElement item)
        {
            Document = document;
            data = item;
            if (item.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            Id = item.Id("id");
            name = item.Str("name");
            uniqueId = item.Str("uniqueId");
            if (item.Str("category") is string category)
            {
                Category = document.GetCategory((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), category));
            }

            TypeId = item.Id("typeId");
            LevelId = item.Id("levelId");
            if (item.Get("parameters") is JsonElement values)
            {
                parameters.AddRange(values.EnumerateObject().Select(p => Parameter.Read(p.Name, p.Value)));
            }

            meshes.AddRange(item.Items("meshes").Select(m => new Mesh(m)));
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var parameter = LookupParameter(parameterId.ToString());
            if (parameter == null && parameterId == BuiltInParameter.ELEM_TYPE_PARAM && TypeId != ElementId.InvalidElementId)
            {
                parameter = new Parameter(new Definition(parameterId.ToString(), null, null), StorageType.ElementId, TypeId, null);
            }

            return parameter;
        }

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetOrderedParameters() => parameters.ToList();

        public ElementId GetTypeId() => TypeId;

        /// <summary>
        /// The options are ignored, so every mesh comes back as a Solid whatever the detail level
        /// or the non-visible setting. In Revit the Options decide which geometry is returned.
        /// </summary>
        public GeometryElement get_Geometry(Options options) =>
            meshes.Count == 0 ? null : new GeometryElement(meshes.Select(m => new Solid(m)));

        /// <summary>
        /// The view is ignored, so the box always spans every mesh point. Revit gives the box of
        /// the element as it appears in a given view, and the model box only for null.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = meshes.SelectMany(m => m.Points).ToList();
            return points.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        /// <summary>
        /// returnPaintMaterials is ignored and the ids come only from the meshes. In Revit, true
        /// gives the painted materials and false the materials of the element's geometry.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            meshes.Select(m => m.MaterialId).Where(id => id != ElementId.InvalidElementId).Distinct().ToList();

        public double GetMaterialVolume(ElementId materialId) => meshes.Where(m => m.MaterialId == materialId).Sum(m => m.Volume);
    }

    public class ElementType : Element
    {
        public virtual string FamilyName => data.Str("familyName");
    }

    public class Family : Element
    {
        public Category FamilyCategory => Category;

        public ElementId FamilyCategoryId => Category?.Id;

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.elements.Values.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        internal ElementId FamilyId { get; set; }

        public override string FamilyName => Document.GetElement(FamilyId)?.Name ?? base.FamilyName;

        internal override void Load(Document document, JsonElement item)
        {
            base.Load(document, item);
            FamilyId ??= item.Id("familyId");
        }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;

        public Element Host => Document.GetElement(data.Id("hostId"));

        public Architecture.Room Room => Document.GetElement(data.Id("roomId")) as Architecture.Room;

        public Architecture.Room FromRoom => Document.GetElement(data.Id("fromRoomId")) as Architecture.Room;

        public Architecture.Room ToRoom => Document.GetElement(data.Id("toRoomId")) as Architecture.Room;
    }

    public class HostObject : Element
    {
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure GetCompoundStructure() => data.Get("layers") == null ? null : new CompoundStructure(data);
    }

    public class Wall : HostObject
    {
        public WallType WallType => Document.GetElement(TypeId) as WallType;
    }

    public class WallType : HostObjAttributes
    {
    }

    public class Floor : HostObject
    {
    }

    public class RoofBase : HostObject
    {
    }

    public class ModelCurve : Element
    {
    }

    public class CADLinkType : ElementType
    {
    }

    // A linked model: the document file named by "link", beside the host's file.
    public class RevitLinkInstance : Element
    {
        Document linkDocument;

        internal Document LinkDocument => linkDocument ??= Document.Read(Document.application, Path.Combine(Path.GetDirectoryName(Document.PathName), data.Str("link")));
    }

    public class Level : Element
    {
        public double Elevation => data.Num("elevation");
    }

    public class View : Element
    {
        public bool IsTemplate => data.Bool("isTemplate");

        public bool CanBePrinted => data.Bool("canBePrinted", true);

        /// <summary>
        /// These setters only store the value and need no transaction. In Revit, setting them
        /// changes the view and needs an open transaction.
        /// </summary>
        public ViewDetailLevel DetailLevel { get; set; }

        public DisplayStyle DisplayStyle { get; set; }

        public TemporaryViewModes TemporaryViewModes { get; } = new TemporaryViewModes();
    }

    public class View3D : View
    {
        public bool IsPerspective => data.Bool("isPerspective");
    }

    public class TemporaryViewModes
    {
        public PreviewFamilyVisibilityMode PreviewFamilyVisibility { get; set; }
    }

    public enum ViewDetailLevel
    {
        Undefined,
        Coarse,
        Medium,
        Fine,
    }

    public enum DisplayStyle
    {
        Undefined,
        Wireframe,
        Shading,
        Realistic,
    }

    public enum PreviewFamilyVisibilityMode
    {
        Off,
        On,
        IgnoreModelCategoryAndPreviewFamilyVisibility,
    }

    public class Material : Element
    {
        public Color Color => data.Get("color") is JsonElement c ? new Color(c[0].GetByte(), c[1].GetByte(), c[2].GetByte()) : Color.InvalidColorValue;

        public int Transparency => (int)data.Num("transparency");

        public ElementId AppearanceAssetId => data.Id("appearanceAssetId");
    }

    public class AppearanceAssetElement : Element
    {
        public Visual.Asset GetRenderingAsset() => Visual.Asset.Read(data);
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            BuiltInCategory = builtInCategory;
            Id = new ElementId((long)builtInCategory);
            Name = Regex.Replace(builtInCategory.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " ");
        }

        public ElementId Id { get; }

        public string Name { get; }

        public BuiltInCategory BuiltInCategory { get; }

        public Material Material { get; internal set; }
    }

    public class CompoundStructure
    {
        readonly JsonElement data;

        internal CompoundStructure(JsonElement data)
        {
            this.data = data;
        }

        public int LayerCount => GetLayers().Count;

        public int StructuralMaterialIndex => (int)data.Num("structuralMaterialIndex", -1);

        public int VariableLayerIndex => (int)data.Num("variableLayerIndex", -1);

        public IList<CompoundStructureLayer> GetLayers() => data.Items("layers").Select(l => new CompoundStructureLayer
        {
            Function = (MaterialFunctionAssignment)Enum.Parse(typeof(MaterialFunctionAssignment), l.Str("function") ?? "None"),
            MaterialId = l.Id("materialId"),
            Width = l.Num("width"),
        }).ToList();
    }

    public class CompoundStructureLayer
    {
        public MaterialFunctionAssignment Function { get; set; }

        public ElementId MaterialId { get; set; }

        public double Width { get; set; }
    }

    public enum MaterialFunctionAssignment
    {
        None,
        Structure,
        Substrate,
        Insulation,
        Finish1,
        Finish2,
        Membrane,
    }

    // Names the add-in uses; the numbers are this stand-in's own.
    public enum BuiltInCategory
    {
        OST_Walls = -2000100,
        OST_Floors,
        OST_Roofs,
        OST_Doors,
        OST_Windows,
        OST_Furniture,
        OST_Casework,
        OST_Stairs,
        OST_StairsRailing,
        OST_StructuralFraming,
        OST_StructuralStiffener,
        OST_StructuralColumns,
        OST_GenericModel,
        OST_Parts,
        OST_Rooms,
        OST_RvtLinks,
    }

    public enum BuiltInParameter
    {
        ELEM_TYPE_PARAM = -1000100,
        FAMILY_LEVEL_PARAM,
        STAIRS_BASE_LEVEL_PARAM,
        STAIRS_RAILING_BASE_LEVEL_PARAM,
        EXPORT_IFC_OBJECT_TYPE,
        DOOR_FIRE_RATING,
        FIRE_RATING,
        FUNCTION_PARAM,
        HOST_VOLUME_COMPUTED,
        HOST_AREA_COMPUTED,
        WALL_ATTR_WIDTH_PARAM,
        FLOOR_ATTR_THICKNESS_PARAM,
        ROOF_ATTR_THICKNESS_PARAM,
        GENERIC_THICKNESS,
        WALL_IS_AUTOJOINED,
        WALL_USER_HEIGHT_PARAM,
        STAIRS_ATTR_ACTUAL_RISE_HEIGHT,
        RAILING_SYSTEM_RAIL_TOP_COMPONENT_ID_PARAM,
        RAIL_RAILS_RAIL_HEIGHT_OFFSET_PARAM,
        FAMILY_HEIGHT_PARAM,
        FAMILY_WIDTH_PARAM,
        WINDOW_WIDTH,
        STRUCTURAL_FRAME_CUT_LENGTH,
        CURVE_ELEM_LENGTH,
        FAMILY_HOSTING_BEHAVIOR,
        FAMILY_WORK_PLANE_BASED,
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
    }

    public class Stairs : Element
    {
    }

    public class Railing : Element
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    // The add-in imports this namespace; nothing in it is called.
    public enum StructuralType
    {
        NonStructural,
    }
}
