/*
 * Computes an element's volume, area, thickness, height, length and width as CalculatedProperty
 * values, converted from Revit's internal units to millimetre-based units. Each public method
 * picks its source by element class or category, usually a built-in parameter on the instance or
 * on its type. Some of them fall back to geometry or the bounding box. All of them go through
 * CreatePropertyOrDefault, so a value that cannot be found yields null instead of a property.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;


namespace TaltaTor.RevitAddin.Integrations.Revit
{
    internal class GetDimensionProperties
    {
        /// <summary>
        /// Converts the value from internal units using the given unit type, so 1 foot of length
        /// becomes 304.8 mm. A missing value returns null, while a zero value still yields a
        /// property.
        /// </summary>
        private static CalculatedProperty CreatePropertyOrDefault(
            string name,
            double? value,
            ForgeTypeId unitType)
        {
            if (value.HasValue)
            {
                return new CalculatedProperty()
                {
                    Name = name,
                    Value = UnitUtils.ConvertFromInternalUnits(value.Value, unitType),
                };
            }

            return null;
        }

        /// <summary>
        /// Tries the built-in parameter first, and looks the parameter up by name only when the
        /// built-in one is absent and a name was given.
        /// </summary>
        private static Parameter GetParameterOrDefault(Element element, BuiltInParameter builtInParam, string lookupParam = null)
        {
            var parameter = element.get_Parameter(builtInParam);

            if (parameter == null && !string.IsNullOrEmpty(lookupParam))
            {
                parameter = element.LookupParameter(lookupParam);
            }

            return parameter;
        }

        public static CalculatedProperty GetVolumeOrDefault(Element element)
        {
            var volumeParam = GetParameterOrDefault(element, BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume");
            // Geometry volume is used only when neither parameter exists; an existing parameter is
            // used even if it reads zero. For example, 2 cubic feet converts to about 56,633,693
            // cubic millimetres.
            var volume = volumeParam?.AsDouble() ?? GeometryUtils.GetElementVolume(element);
            
            return CreatePropertyOrDefault(
                "Volume",
                volume,
                UnitTypeId.CubicMillimeters);
        }

        public static CalculatedProperty GetAreaOrDefault(Element element)
        {
            var parameter = GetParameterOrDefault(element, BuiltInParameter.HOST_AREA_COMPUTED, "Area");
            // Unlike volume, area has no geometric fallback; 1 square foot converts to 92,903.04
            // square millimetres.
            var area = parameter?.AsDouble();
            
            return CreatePropertyOrDefault(
                "Area",
                area,
                UnitTypeId.SquareMillimeters);
        }

        public static CalculatedProperty GetThicknessOrDefault(Element element)
        {
            double? thickness = null;

            if (element is Wall wall)
            {
                // Walls read the width from their wall type, while floors and roofs read their
                // thickness from the instance. Family instances use the instance value first and
                // then the type's value.
                thickness = wall.WallType.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM)?.AsDouble();
            }
            else if (element is Floor floor)
            {
                thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble();
            }
            else if (element is RoofBase roof)
            {
                thickness = roof.get_Parameter(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM)?.AsDouble();
            }
            else if (element is FamilyInstance familyInstance)
            {
                var symbol = familyInstance.Symbol;

                thickness = familyInstance.get_Parameter(BuiltInParameter.GENERIC_THICKNESS)?.AsDouble() 
                    ?? symbol.get_Parameter(BuiltInParameter.GENERIC_THICKNESS)?.AsDouble();
            }

            return CreatePropertyOrDefault(
                "Thickness",
                thickness,
                UnitTypeId.Millimeters);
        }

        public static CalculatedProperty GetHeightOrDefault(Element element)
        {
            double? height = null;

            if (element is Wall wall)
            {
                // When WALL_IS_AUTOJOINED reads 1, the height comes from the wall geometry;
                // otherwise it comes from the user-set height parameter.
                var unconnected = wall.get_Parameter(BuiltInParameter.WALL_IS_AUTOJOINED)?.AsInteger() == 1;

                height = unconnected? GeometryUtils.GetElementGeometryHeight(element) : wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble();
            }
            else if (element is Stairs stairs)
            {
                height = stairs.get_Parameter(BuiltInParameter.STAIRS_ATTR_ACTUAL_RISE_HEIGHT)?.AsDouble();
            }
            else if (element is Railing railing)
            {
                // Without the top-rail parameter, the lookup uses InvalidElementId, and the
                // null-conditional below leaves height null when no element is found.
                var topRail = railing.Document.GetElement(railing.get_Parameter(BuiltInParameter.RAILING_SYSTEM_RAIL_TOP_COMPONENT_ID_PARAM)?.AsElementId() ?? ElementId.InvalidElementId);

                height = topRail?.get_Parameter(BuiltInParameter.RAIL_RAILS_RAIL_HEIGHT_OFFSET_PARAM)?.AsDouble();
            }
            else if (element is RoofBase)
            {
                // Roofs always use the bounding-box height.
                height = GeometryUtils.GetBoundingBoxHeight(element);
            }
            else if (element is FamilyInstance familyInstance)
            {
                var symbol = familyInstance.Symbol;

                height = familyInstance.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble()
                    ?? symbol.get_Parameter(BuiltInParameter.FAMILY_HEIGHT_PARAM)?.AsDouble();
            }

            // A source that gave null or exactly zero falls back to the bounding-box height, so a
            // wall whose height parameter reads 0 still gets a measured value. If that fallback is
            // also null, no property is returned.
            if (height == null || height == 0)
            {
                height = GeometryUtils.GetBoundingBoxHeight(element);
            }

            return CreatePropertyOrDefault(
                "Height",
                height,
                UnitTypeId.Millimeters);
        }

        public static CalculatedProperty GetLengthOrDefault(Element element)
        {
            double? length = null;

            // Only structural framing and stiffener family instances get a length, taken from the
            // cut length, and other family instances get none. Elements that are not family
            // instances use the curve length parameter.
            if (element is FamilyInstance familyInstance)
            {
                var category = CategoryHelpers.GetBuiltInCategory(familyInstance.Category);
                if (category == BuiltInCategory.OST_StructuralFraming || category == BuiltInCategory.OST_StructuralStiffener)
                {
                    length = familyInstance.get_Parameter(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH)?.AsDouble();
                }
            }
            else
            {
                length = element.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble();
            }

            return CreatePropertyOrDefault(
                "Length",
                length,
                UnitTypeId.Millimeters);
        }

        public static CalculatedProperty GetWidthOrDefault(Element element)
        {
            double? width = null;

            if (element is FamilyInstance familyInstance)
            {
                var symbol = familyInstance.Symbol;

                // Windows read their width from the instance. Every other family instance
                // category, including doors, furniture and casework, reads the type's family
                // width. Elements that are not family instances get no width.
                switch (CategoryHelpers.GetBuiltInCategory(familyInstance.Category))
                {
                    // Windows
                    case BuiltInCategory.OST_Windows:
                        width = familyInstance.get_Parameter(BuiltInParameter.WINDOW_WIDTH)?.AsDouble();
                        break;
                    // Doors
                    case BuiltInCategory.OST_Doors:
                    // Furniture
                    case BuiltInCategory.OST_Furniture:
                    // Casework
                    case BuiltInCategory.OST_Casework:
                        width = symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble();
                        break;
                    default:
                        width = symbol.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)?.AsDouble();
                        break;
                }
            }

            return CreatePropertyOrDefault(
                "Width",
                width,
                UnitTypeId.Millimeters);
        }
    }
}
