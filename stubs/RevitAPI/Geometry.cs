/*
 * Stand-in of the Revit API (not Autodesk's code): points, colours and geometry. An element's
 * geometry is a Solid per mesh of its document file entry, its volume from the mesh's triangles
 * and its edges from their sides. Transforms are translations.
 */
using System.Text.Json;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }

        public double V { get; }
    }

    public class Transform
    {
        readonly XYZ origin;

        internal Transform(XYZ origin)
        {
            this.origin = origin;
        }

        public static Transform Identity => new Transform(new XYZ(0, 0, 0));

        public Transform Multiply(Transform right) => new Transform(OfPoint(right.origin));

        public XYZ OfPoint(XYZ point) => new XYZ(point.X + origin.X, point.Y + origin.Y, point.Z + origin.Z);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public static Color InvalidColorValue => new Color(0, 0, 0) { IsValid = false };

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }

        public bool IsValid { get; private set; } = true;
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }

        public XYZ Max { get; set; }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }

        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects.ToList();
        }

        public IEnumerator<GeometryObject> GetEnumerator() => objects.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement geometry;

        internal GeometryInstance(GeometryElement geometry)
        {
            this.geometry = geometry;
        }

        public GeometryElement GetInstanceGeometry() => geometry;
    }

    public class Solid : GeometryObject
    {
        internal Solid(Mesh mesh)
        {
            Volume = mesh.Volume;
            // Every triangle side becomes an edge, so face diagonals count too: a box meshed as 12
            // triangles gives 18 edges here, where a Revit box solid has 12.
            Edges = mesh.Facets.SelectMany(f => new[] { (f[0], f[1]), (f[1], f[2]), (f[2], f[0]) })
                .Select(e => (Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))).Distinct()
                .Select(e => new Edge(new Curve(mesh.Points[e.Item1], mesh.Points[e.Item2]))).ToList();
        }

        public double Volume { get; }

        public IList<Edge> Edges { get; }
    }

    public class Edge
    {
        readonly Curve curve;

        internal Edge(Curve curve)
        {
            this.curve = curve;
        }

        public Curve AsCurve() => curve;
    }

    public class Curve
    {
        readonly XYZ[] ends;

        internal Curve(XYZ start, XYZ end)
        {
            ends = new[] { start, end };
        }

        public XYZ GetEndPoint(int index) => ends[index];
    }

    // One entry of an element's "meshes": points in feet, triangles as point indices, a UV per point.
    internal class Mesh
    {
        internal Mesh(JsonElement json)
        {
            MaterialId = json.Id("materialId");
            Points = json.Items("points").Select(p => new XYZ(p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToList();
            Facets = json.Items("facets").Select(f => new[] { f[0].GetInt32(), f[1].GetInt32(), f[2].GetInt32() }).ToList();
            Uvs = json.Items("uvs").Select(p => new UV(p[0].GetDouble(), p[1].GetDouble())).ToList();
        }

        public ElementId MaterialId { get; }

        public List<XYZ> Points { get; }

        public List<int[]> Facets { get; }

        public List<UV> Uvs { get; }

        // The closed mesh's volume, as the sum of the signed tetrahedra its triangles make with the origin.
        public double Volume => Math.Abs(Facets.Sum(f =>
        {
            XYZ a = Points[f[0]], b = Points[f[1]], c = Points[f[2]];
            return a.X * (b.Y * c.Z - b.Z * c.Y) - a.Y * (b.X * c.Z - b.Z * c.X) + a.Z * (b.X * c.Y - b.Y * c.X);
        }) / 6);
    }
}
