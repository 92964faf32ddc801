/*
 * Reads data off Revit elements for export: parameter values, level and room links, type and
 * family names, compound layers, and materials ordered by volume. A category mapping is loaded
 * once from category_mapping.json beside the assembly, and the English-name and IFC-type lookups
 * use it. The methods share no other state and can be called in any order once the class has
 * initialized.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    internal static class RevitUtils
    {
        /// <summary>
        /// Maps category keys to an English name and an IFC type. The static constructor fills it
        /// once, and the code only reads it afterwards.
        /// </summary>
        private static Dictionary<string, CategoryMappingValue> categoryMappingDictionary;

        /// <summary>
        /// Runs on the first use of the class. If loading throws, every later use of RevitUtils
        /// fails with TypeInitializationException.
        /// </summary>
        static RevitUtils()
        {
            string dllLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string categoryMappingFilePath = Path.Combine(dllLocation, "category_mapping.json");

            var dictionaryMapping = new DictionaryForCategoryMapping();
            categoryMappingDictionary = dictionaryMapping.ReadJsonFileToDictionary(categoryMappingFilePath);
        }

        /// <summary>
        /// AsString is null for non-text storage, so numeric and id parameters fall back to their
        /// formatted display string. Returns null when the element or the parameter is missing.
        /// </summary>
        public static string GetParameterValueAsString(this Element element, BuiltInParameter paramId)
        {
            if (element == null) return null;
            var param = element.get_Parameter(paramId);
            return param?.AsString() ?? param?.AsValueString();
        }

        /// <summary>
        /// Follows the type id to the type element and reads the parameter there. The element
        /// itself must not be null.
        /// </summary>
        public static string GetTypeParameterValueAsString(this Element element, BuiltInParameter paramId)
        {
            var typeParam = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
            if (typeParam != null)
            {
                var elementType = element.Document.GetElement(typeParam.AsElementId());
                return GetParameterValueAsString(elementType, paramId);
            }
            return null;
        }

        /// <summary>
        /// Searches all 3D views, templates included, and returns null when no id matches.
        /// </summary>
        public static View3D Get3dViewById(Document doc, long viewId)
        {
            var elements = new FilteredElementCollector(doc).OfClass(typeof(View3D));
            var view = elements.SingleOrDefault(view => ElementIdHelpers.GetValue(view.Id) == viewId);
            return view as View3D;
        }

        /// <summary>
        /// Leaves out template views. The list is materialized so the collector runs only once.
        /// </summary>
        public static IEnumerable<View3D> GetAll3dViews(Document doc)
        {
            var elements = new FilteredElementCollector(doc).OfClass(typeof(View3D));
            return elements.Cast<View3D>().Where(x => !x.IsTemplate).ToList();
        }

        /// <summary>
        /// Uses the element's own LevelId first; -1 is the invalid id, meaning the element has no
        /// direct level.
        /// </summary>
        public static string GetElementLevelUniqueId(Element element)
        {

            var doc = element.Document;
            var levelId = element.LevelId;
            if (levelId != null && ElementIdHelpers.GetValue(levelId) != -1)
            {
                return doc.GetElement(levelId).UniqueId;
            }

            // Without a direct level, railings and stairs read their base-level parameter and
            // every other category reads the family level parameter. Returns null if that
            // parameter is missing or invalid.
            var elementCategory = CategoryHelpers.GetBuiltInCategory(element.Category);
            switch (elementCategory)
            {
                case BuiltInCategory.OST_StairsRailing:
                    levelId = element.get_Parameter(BuiltInParameter.STAIRS_RAILING_BASE_LEVEL_PARAM)?.AsElementId();
                    break;
                case BuiltInCategory.OST_Stairs:
                    levelId = element.get_Parameter(BuiltInParameter.STAIRS_BASE_LEVEL_PARAM)?.AsElementId();
                    break;
                default:
                    levelId = element.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId();
                    break;
            }

            if (levelId == null || ElementIdHelpers.GetValue(levelId) == -1) return null;
            return doc.GetElement(levelId).UniqueId;
        }

        /// <summary>
        /// Returns the UniqueId by looking the element up again in its own document.
        /// </summary>
        public static string GetElementUniqueId(Element element)
        {
            return element.Document.GetElement(element.Id).UniqueId;
        }

        /// <summary>
        /// Collects the distinct ids of a family instance's Room, FromRoom and ToRoom as strings.
        /// For example, Room 101, FromRoom 101 and ToRoom 102 give ["101", "102"]. Other elements
        /// get an empty list, and Rooms is replaced in either case.
        /// </summary>
        public static void CopyRooms(Element element, ElementData elementData)
        {
            var rooms = new List<string>();
            if (element is FamilyInstance elementAsFamilyInstance)
            {
                var room = elementAsFamilyInstance.Room;
                if (room != null)
                {
                    rooms.Add(room.Id.ToString());
                }

                var fromRoom = elementAsFamilyInstance.FromRoom;
                if (fromRoom != null)
                {
                    if (!rooms.Contains(fromRoom.Id.ToString())) rooms.Add(fromRoom.Id.ToString());
                }

                var toRoom = elementAsFamilyInstance.ToRoom;
                if (toRoom != null)
                {
                    if (!rooms.Contains(toRoom.Id.ToString())) rooms.Add(toRoom.Id.ToString());
                }
            }

            elementData.Rooms = rooms;
        }

        /// <summary>
        /// Gives "Family:Type"; for a family instance, the instance Name is its type name. Other
        /// elements use their ElementType, or just their own name when they have no type.
        /// </summary>
        public static string GetElementTypeName(Document doc, Element element)
        {
            if (element is FamilyInstance elementAsFamilyInstance)
            {
                var familyName = elementAsFamilyInstance.Symbol.FamilyName;
                var typeName = elementAsFamilyInstance.Name;
                return $"{familyName}:{typeName}";
            }
            else
            {
                var typeId = element.GetTypeId();
                var elementType = doc.GetElement(typeId) as ElementType;
                if (elementType == null)
                {
                    return element.Name;
                }
                var familyName = elementType.FamilyName;
                var typeName = elementType.Name;
                return $"{familyName}:{typeName}";
            }
        }

        /// <summary>
        /// Appends the element id to the IFC object type name, so family Desk, type 1500 and id
        /// 4321 give "Desk:1500:4321".
        /// </summary>
        public static string GetElementFullName(Element element)
        {
            var fullname = GetIfcObjectTypeName(element);
            fullname += ":" + element.Id.ToString();
            return fullname;
        }

        /// <summary>
        /// Family instances are prefixed with their family name and other elements with their
        /// category name. A null category leaves an empty prefix, as in ":Name".
        /// </summary>
        public static string GetIfcObjectTypeName(Element element)
        {
            var name = element.Name;

            if (element is FamilyInstance instance)
            {
                name = instance.Symbol.FamilyName + ":" + name;
            }
            else
            {
                name = element.Category?.Name + ":" + name;
            }
            return name;
        }

        /// <summary>
        /// Returns null for an unknown key. The key must not be null, because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static string GetEnglishCategoryName(string keyToLookUp)
        {
            if (categoryMappingDictionary.TryGetValue(keyToLookUp, out var value))
            {
                return value.EnglishName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same lookup as GetEnglishCategoryName but returns the mapped IFC type.
        /// </summary>
        public static string GetIfcValue(string keyToLookUp)
        {
            if (categoryMappingDictionary.TryGetValue(keyToLookUp, out var value))
            {
                return value.IfcType;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Every entry comes from the property helpers, in a fixed order within each group.
        /// </summary>
        public static PropertyGroups GetProperties(Element element)
        {
            var properties = new PropertyGroups
            {
                Common = new List<CalculatedProperty>
            {
                GetCommonProperties.GetFireRating(element),
                GetCommonProperties.GetFunction(element),
            },
                Dimensions = new List<CalculatedProperty>
            {
                GetDimensionProperties.GetVolumeOrDefault(element),
                GetDimensionProperties.GetAreaOrDefault(element),
                GetDimensionProperties.GetThicknessOrDefault(element),
                GetDimensionProperties.GetHeightOrDefault(element),
                GetDimensionProperties.GetLengthOrDefault(element),
                GetDimensionProperties.GetWidthOrDefault(element),
            }
            };

            return properties;
        }

        /// <summary>
        /// Reads the compound layers of the element's type. HostObjAttributes covers wall, floor,
        /// roof and ceiling types; any other type, or one without a compound structure, returns
        /// null.
        /// </summary>
        public static CompoundLayerStructure GetLayerStructure(Element element)
        {
            if (element == null) return null;

            var typeParam = element.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM);
            if (typeParam == null) return null;

            var elementType = element.Document.GetElement(typeParam.AsElementId());

            if (elementType is not HostObjAttributes wallType) return null;

            var compoundStructure = wallType.GetCompoundStructure();

            if (compoundStructure == null) return null;

            var compoundLayout = new CompoundLayerStructure
            {
                LayerCount = compoundStructure.LayerCount,
                StructuralMaterialIndex = compoundStructure.StructuralMaterialIndex,
                VariableLayerIndex = compoundStructure.VariableLayerIndex,
                Layers = new List<Layer>(),
            };

            foreach (var compoundStructureItem in compoundStructure.GetLayers())
            {
                // Width is in Revit's internal feet and is converted to millimetres, so 0.5 ft
                // becomes 152.4 mm. Material starts as the id text and is replaced by the material
                // name when the id resolves.
                var layer = new Layer
                {
                    Function = compoundStructureItem.Function.ToString(),
                    Material = compoundStructureItem.MaterialId.ToString(),
                    Thickness = UnitUtils.ConvertFromInternalUnits(
                        compoundStructureItem.Width,
                        UnitTypeId.Millimeters
                    ),
                };

                if (element.Document.GetElement(compoundStructureItem.MaterialId) is Material material)
                {
                    layer.Material = material.Name;
                }

                compoundLayout.Layers.Add(layer);
            }

            return compoundLayout;
        }

        /// <summary>
        /// Excludes paint materials and skips ids that are not a Material, then sorts by volume
        /// descending. For example, Concrete 2.0 and Insulation 0.5 give [Concrete, Insulation].
        /// </summary>
        public static List<string> GetMaterialNames(Element element)
        {
            var materialIds = element.GetMaterialIds(false);
            var materialVolumeTuples = new List<(ElementId materialId, string Name, double Volume)>();
            foreach (var materialId in materialIds)
            {
                if (element.Document.GetElement(materialId) is Material material)
                {
                    var materialVolume = element.GetMaterialVolume(materialId);
                    materialVolumeTuples.Add((materialId, material.Name, materialVolume));
                }
            }
            return materialVolumeTuples.OrderByDescending(value => value.Volume).Select(value => value.Name).ToList();
        }

        /// <summary>
        /// Returns a family instance's host, which can itself be null, and null for any other
        /// element.
        /// </summary>
        public static Element GetHostOrDefault(Element element)
        {
            if (element is FamilyInstance elementAsFamilyInstance)
            {
                return elementAsFamilyInstance.Host;
            }
            return null;
        }
    }
}
