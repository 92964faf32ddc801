/*
 * Gathers the export data for a Revit document: each level as a LevelData, and each non-type
 * element in a given 3D view that has geometry as an ElementData. Elements are handled in two
 * passes. The first pass filters the view's elements down to those with geometry. The second turns
 * each remaining element into an ElementData through RevitUtils helpers. A failure on any level or
 * element is rethrown as an ExportProjectException naming that level or element id, so one bad
 * element stops the whole collection.
 */
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;

namespace TaltaTor.RevitAddin.Integrations.Revit
{
    internal class Collect
    {
        public static IList<ElementData> GetElementsWithGeometry(Document doc, View3D view3d)
        {
            // Passing the view id limits the collector to elements visible in that view, and
            // excluding element types leaves only placed instances.
            var collector = new FilteredElementCollector(doc, view3d.Id).WhereElementIsNotElementType();

            var originalElements = GetElementsWithGeometry(collector);
            IList<ElementData> elements = new List<ElementData>();

            foreach (var originalElement in originalElements)
            {
                var data = AssignElementData(doc, originalElement);
                elements.Add(data);
            }

            return elements;
        }

        public static List<LevelData> GetAllLevels(Document doc)
        {
            FilteredElementCollector levelsCollector = new FilteredElementCollector(doc).OfClass(typeof(Level));

            // ToList runs the projection inside this method, so a failing level throws from here
            // rather than later during serialization.
            return levelsCollector.OfType<Level>().Select(revitLevel =>
            {
                try
                {
                    // Elevation is stored in Revit's internal feet and converted to millimetres,
                    // so a level at 10 ft becomes 3048.
                    return new LevelData
                    {
                        Name = revitLevel.Name,
                        Elevation = UnitUtils.ConvertFromInternalUnits(revitLevel.Elevation, UnitTypeId.Millimeters),
                        Filename = doc.Title,
                        IfcIdentifyer = RevitUtils.GetElementUniqueId(revitLevel),
                    };
                }
                catch (Exception e)
                {
                    throw new ExportProjectException("Failed parsing level " + revitLevel.Name, e);
                }


            }).ToList();
        }

        /// <summary>
        /// Keeps only elements whose geometry, read with default Options, is non-null and has at
        /// least one object, in the order the collector yields them.
        /// </summary>
        private static IList<Element> GetElementsWithGeometry(FilteredElementCollector collector)
        {
            IList<Element> elements = new List<Element>();
            foreach (Element element in collector)
            {
                try
                {
                    // Model curves, null entries and anything in the Parts category are skipped
                    // before geometry is read, so they never reach the output.
                    if (element is ModelCurve || element is null || CategoryHelpers.GetBuiltInCategory(element.Category) == BuiltInCategory.OST_Parts)
                    {
                        continue;
                    }
                    GeometryElement geom = element.get_Geometry(new Options());
                    if (geom != null && geom.Any())
                    {
                        elements.Add(element);
                    }
                }
                catch (Exception e)
                {
                    throw new ExportProjectException($"Failed reading element geometry {element.Id}", e);
                }
            }

            return elements;
        }

        /// <summary>
        /// Builds the ElementData for one element from the RevitUtils helpers. Any exception they
        /// throw, including one that is already an ExportProjectException, is wrapped again with
        /// this element's id.
        /// </summary>
        private static ElementData AssignElementData(Document doc, Element element)
        {
            try
            {
                ElementData elementData = new ElementData()
                {
                    Name = RevitUtils.GetElementFullName(element),
                    CategoryName = RevitUtils.GetEnglishCategoryName(CategoryHelpers.GetBuiltInCategory(element.Category).ToString()),
                    TypeName = RevitUtils.GetElementTypeName(doc, element),
                    IfcObjectTypeName = RevitUtils.GetIfcObjectTypeName(element),
                    IfcIdentifyer = RevitUtils.GetElementUniqueId(element),
                };

                var host = RevitUtils.GetHostOrDefault(element);

                if (host is not null)
                {
                    elementData.Host = RevitUtils.GetElementUniqueId(host);
                }
                elementData.IfcObject = RevitUtils.GetIfcValue(CategoryHelpers.GetBuiltInCategory(element.Category).ToString());
                // When the element lacks the IFC object type parameter, the field is set to null,
                // and the JSON options in Exporter then leave it out of the output.
                var parameter = element.get_Parameter(BuiltInParameter.EXPORT_IFC_OBJECT_TYPE);
                if (parameter is not null)
                {
                    elementData.IfcObjectType = parameter.AsString();
                }
                else
                {
                    elementData.IfcObjectType = null;
                }

                elementData.Filename = element.Document.Title;

                // Floors always holds exactly one entry, the level id returned for this element.
                elementData.Floors = new List<string> { RevitUtils.GetElementLevelUniqueId(element) };

                elementData.Properties = RevitUtils.GetProperties(element);

                // CopyRooms fills in elementData directly rather than returning a value.
                RevitUtils.CopyRooms(element, elementData);

                elementData.CompoundLayerStructure = RevitUtils.GetLayerStructure(element);

                elementData.Material = RevitUtils.GetMaterialNames(element);

                return elementData;
            }
            catch (Exception e)
            {
                throw new ExportProjectException($"Failed parsing element {element.Id}", e);
            }
        }
    }
}
