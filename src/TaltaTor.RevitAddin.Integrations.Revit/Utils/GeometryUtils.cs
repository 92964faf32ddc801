/*
 * Measures Revit element geometry. The first method reads height from the model bounding box. The
 * second takes height from solid edge points. The third sums solid volumes, including solids
 * nested one level inside geometry instances. Results are in Revit internal units (feet, cubic
 * feet).
 */
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils;

public class GeometryUtils
{
    /// <summary>
    /// The null view argument asks for the model bounding box. Elements without one give null
    /// rather than 0.
    /// </summary>
    public static double? GetBoundingBoxHeight(Element element)
    {
        BoundingBoxXYZ? bbox = element.get_BoundingBox(null);
        if (bbox is null)
            return null;

        // For example, Min.Z 0 and Max.Z 10 give 10.
        return bbox.Max.Z - bbox.Min.Z;
    }

    /// <summary>
    /// Returns 0 when there is no geometry or no top-level solid with positive volume. Geometry
    /// instances are not searched here, unlike in GetElementVolume.
    /// </summary>
    public static double GetElementGeometryHeight(Element wall)
    {
        Options options = new Options();

        // Get the element's geometry
        GeometryElement geomElem = wall.get_Geometry(options);
        if (geomElem == null) return 0;

        // Initialize variables to track the highest top and lowest base
        double? lowestBase = null;
        double? highestTop = null;

        // Loop through the geometry objects
        foreach (GeometryObject geomObj in geomElem)
        {
            if (geomObj is Solid wallSolid)
            {
                if (wallSolid.Volume > 0)
                {
                    // Only the start point of each edge is sampled. For example, starts at Z 0, 0,
                    // 3 and 3 give lowestBase 0 and highestTop 3, so the height is 3.
                    foreach (Edge edge in wallSolid.Edges)
                    {
                        XYZ point = edge.AsCurve().GetEndPoint(0);
                        if (lowestBase is null || point.Z < lowestBase)
                            lowestBase = point.Z;
                    }

                    foreach (Edge edge in wallSolid.Edges)
                    {
                        XYZ point = edge.AsCurve().GetEndPoint(0);
                        if (highestTop is null || point.Z > highestTop)
                            highestTop = point.Z;
                    }
                }
            }
        }

        if (!lowestBase.HasValue || !highestTop.HasValue)
        {
            return 0;
        }

        // Calculate the height
        return highestTop.Value - lowestBase.Value;
    }

    /// <summary>
    /// Zero-volume solids are skipped. Solids inside a GeometryInstance are read through
    /// GetInstanceGeometry, one level deep. An element with no geometry gives 0.
    /// </summary>
    public static double GetElementVolume(Element element)
    {
        Options options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };

        GeometryElement geomElem = element.get_Geometry(options);
        if (geomElem == null) return 0;

        double totalVolume = 0;

        foreach (GeometryObject geomObj in geomElem)
        {
            // Check if it's a Solid
            if (geomObj is Solid solid && solid.Volume > 0)
            {
                totalVolume += solid.Volume;
            }
            else if (geomObj is GeometryInstance geoInstance)
            {
                GeometryElement instanceGeom = geoInstance.GetInstanceGeometry();
                if (instanceGeom != null)
                {
                    foreach (GeometryObject instObj in instanceGeom)
                    {
                        if (instObj is Solid instSolid && instSolid.Volume > 0)
                        {
                            totalVolume += instSolid.Volume;
                        }
                    }
                }
            }
        }

        return totalVolume;
    }
    
}
