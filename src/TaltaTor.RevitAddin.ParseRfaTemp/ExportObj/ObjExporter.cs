/*
 * Implements a Revit export context that walks a model's rendered geometry and turns it into a
 * textured OBJ mesh with its MTL material library. The constructor first unpacks zipped textures
 * found beside the model file into the working folder. Revit then calls the On* callbacks, where
 * OnPolymesh moves points into model coordinates, resolves the material and texture, copies the
 * bitmap and appends UVs and facet records to flat lists. The transformation and element stacks
 * stay correct only while the Begin/End callbacks arrive in balanced pairs. ExportTo must run
 * after the export has finished: it writes preview.mtl and preview.obj from the collected lists
 * and then deletes stray files from the working folder.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Globalization;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExportObj
{
    /// <summary>
    /// Holds all state for one export run. The vertex, UV, material and bitmap collections only
    /// ever grow, so a second export through the same instance would add to the data of the first.
    /// </summary>
    public class ObjExporter : IExportContext
    {
        /// <summary>
        /// Static, so every instance shares it and each constructor overwrites it. When set, any
        /// material with non-zero transparency is written fully transparent (d 0).
        /// </summary>
        static bool _more_transparent;

        // @"newmtl rvt_aadab43402d07422528bd4b64d92cdb1
        // Ka 0.1176 0.1255 0.2039
        // Kd 0.1176 0.1255 0.2039
        // d 1.0"
        const string _mtl_newmtl_d = "newmtl {0}\r\nKa {1} {2} {3}\r\nKd {1} {2} {3}\r\nd {4}";

        // @" newmtl rvt_125152fc6acd88267ac62fce93010b75
        // Ka 0.5451 0.4157 0.0431
        // Kd 0.5451 0.4157 0.0431
        // d 1.0 1.0 1.0
        // map_Kd 077cbf03_7c41_49c8_94e2_21e8f329445a.png"
        const string _mtl_newmtl_dt = "newmtl {0}\r\nKa {1} {2} {3}\r\nKd {1} {2} {3}\r\nd {4}\r\nmap_Kd {5}";

        /// <summary>
        /// Written once at the top of the OBJ so that its usemtl names resolve against preview.mtl.
        /// </summary>
        const string _mtl_mtllib = "mtllib {0}";

        const string _mtl_usemtl = "usemtl {0}";

        // @"g rvt_125152fc6acd88267ac62fce93010b75_0
        // usemtl rvt_125152fc6acd88267ac62fce93010b75
        // v 0.3937 0.5282 0.4693
        // vt 0.135726 0.809818"
        const string _mtl_vertex = "v {0} {1} {2}";

        // @"usemtl rvt_125152fc6acd88267ac62fce93010b75
        // f 0/0 100/1 200/2
        const string _mtl_face = "f {0}/{1} {2}/{3} {4}/{5}";

        const string _mtl_uv = "vt {0} {1}";

        /// <summary>
        /// Base name of both output files, so a later export into the same folder replaces the
        /// earlier preview.obj and preview.mtl.
        /// </summary>
        const string _modelname = "preview";

        /// <summary>
        /// Ends with a backslash once the constructor has run, because every output path is built
        /// by plain string concatenation with a file name.
        /// </summary>
        string _workingDirectory;

        // Store the vertices in a dictionary such that we
        // can re-use existing vertex indices and correctly
        // refer to shared vertices using indices.

        VertexLookupInt _vertices;

        // Store colour and transparency combinations in a dictionary, mapping them them to indexes

        ColorTransparencyLookup _color_transparency_lookup;

        /// <summary>
        /// Collect gathered triangles in flat faces array of indexes into vertices array and uvs array.
        /// Additionally, record tuples of trgb and bitmap index specifying the color and optional 
        /// bitmap to apply to all triangles until the next color change in the sequence, if any.
        /// This temporary storage is later used to setup the material properties and assign the 
        /// face indices to them.
        /// </summary>
        List<int> _triangles;

        /// <summary>
        /// Becomes true when the first facet is stored, and GetContainGeometry reports it.
        /// </summary>
        bool _containsGeometry;

        /// <summary>
        /// UV coordinates gathered for each polymesh.
        /// </summary>
        List<UV> _polyMeshUVs = new List<UV>();

        /// <summary>
        /// Vertices gathered for each polymesh.
        /// </summary>
        List<XYZ> _polyMeshVertices = new List<XYZ>();

        /// <summary>
        /// Set by OnMaterial and kept for every following polymesh until the next material node. It
        /// may be invalid, in which case GetMaterial falls back to the element's category material.
        /// </summary>
        ElementId _currentMaterialId = ElementId.InvalidElementId;
        /// <summary>
        /// Number of UVs gathered before the current polymesh. It is added to that mesh's facet UV
        /// indices because all meshes share one vt list in the OBJ.
        /// </summary>
        int _currentUVIdx = 0;

        /// <summary>
        /// Set of unique bitmap file names required for material textures.
        /// </summary>
        List<string> _bitmaps = new List<string>();

        /// <summary>
        /// Used to resolve material elements and appearance-asset elements by id: the exported
        /// document, or the linked document while its elements are exported.
        /// </summary>
        Document _exportedDocument = null;

        /// <summary>
        /// The documents outside the links being exported, so that OnLinkEnd can go back to them.
        /// </summary>
        Stack<Document> _documentStack = new Stack<Document>();

        /// <summary>
        /// Ids of the elements currently being exported, with the innermost on top. OnElementBegin
        /// and OnElementEnd keep it balanced, and only GetMaterial reads it.
        /// </summary>
        Stack<ElementId> _elementStack = new Stack<ElementId>();

        /// <summary>
        /// Stack of transformations used to calculate world coordinates.
        /// Since there is no easy access to the absolute world coordinates, 
        /// they need to be reconstructed from the transformations. Every entity
        /// has its own transformation that is multiplied by the transformations 
        /// contained in the higher elements.
        /// </summary>
        Stack<Transform> _transformationStack = new Stack<Transform>();

        /// <summary>
        /// Point rounded to whole millimetres, so points from different meshes that round to the
        /// same millimetre collapse into a single OBJ vertex.
        /// </summary>
        class PointInt : IComparable<PointInt>
        {
            /// <summary>
            /// 304.8 millimetres per foot; Revit internal coordinates are in feet.
            /// </summary>
            const double _feet_to_mm = 25.4 * 12;

            public int X { get; set; }

            public int Y { get; set; }

            public int Z { get; set; }

            /// <summary>
            /// Return an integer millimetre value for a given length in feet.
            /// </summary>
            static int ConvertFeetToMillimetres(
              double d)
            {
                // Adds 0.5 before taking the floor so that the value rounds, negative ones too. For
                // example, 1.5 ft gives 457.2 + 0.5 = 457.7, which is stored as 457.
                return (int)Math.Floor(_feet_to_mm * d + 0.5);
            }

            public PointInt(XYZ p)
            {
                X = ConvertFeetToMillimetres(p.X);
                Y = ConvertFeetToMillimetres(p.Y);
                Z = ConvertFeetToMillimetres(p.Z);
            }

            /// <summary>
            /// Orders by X, then Y, then Z. It returns 0 only when all three coordinates match, and
            /// the equality comparer relies on that.
            /// </summary>
            public int CompareTo(PointInt a)
            {
                int d = X - a.X;
                if (0 == d)
                {
                    d = Y - a.Y;
                    if (0 == d) d = Z - a.Z;
                }
                return d;
            }
        }

        /// <summary>
        /// Manage a set of unique 3D points, with a fast access via a dictionary.
        /// We are using a 3D integer coordinate system for our tessellated mesh.
        /// </summary>
        class VertexLookupInt : Dictionary<PointInt, int>
        {
            /// <summary>
            /// Gives the dictionary value equality on coordinates instead of reference equality
            /// between PointInt objects.
            /// </summary>
            class PointIntEqualityComparer : IEqualityComparer<PointInt>
            {
                public bool Equals(PointInt p, PointInt q)
                {
                    return 0 == p.CompareTo(q);
                }

                /// <summary>
                /// Generate a hash code for a vertex.
                /// </summary>
                public int GetHashCode(PointInt p)
                {
                    // Equal points produce equal strings and therefore equal hashes, which keeps
                    // the hash consistent with Equals.
                    return (p.X.ToString() + "," + p.Y.ToString() + "," + p.Z.ToString()).GetHashCode();
                }
            }

            public VertexLookupInt() : base(new PointIntEqualityComparer()) { }

            /// <summary>
            /// Returns the stored index for a known point. Otherwise it stores and returns the
            /// current Count, so indices run 0, 1, 2 in first-seen order; for example, points A, B,
            /// A yield 0, 1, 0.
            /// </summary>
            public int AddVertex(PointInt p)
            {
                return ContainsKey(p)
                  ? this[p]
                  : this[p] = Count;
            }
        }

        /// <summary>
        /// This dictionary assigns a unique index to each trgb colour-transparency integer
        /// value and an optional bitmap filename.
        /// </summary>
        class ColorTransparencyLookup : Dictionary<string, int>
        {
            /// <summary>
            /// The value of the current colour-transparency being handled.
            /// </summary>
            string _current;

            /// <summary>
            /// Starts with the default grey at transparency 0 as the current key. A first mesh with
            /// that untextured colour therefore registers the key but reports no change, so no
            /// marker is recorded for it.
            /// </summary>
            public ColorTransparencyLookup() : base()
            {
                _current = Util.ColorTransparencyToInt(ObjExporter.DEFAULT_COLOR, 0).ToString();
            }

            /// <summary>
            /// Add a colour-transparency pair to the lookup dictionary, together with an optional
            /// texture sequential bitmap index value.
            /// </summary>
            public bool AddColorTransparency(
              Color color,
              int transparency,
              string bitmap)
            {
                // The key is the decimal trgb value, with "-" and the bitmap name appended for
                // textured materials. For example, grey at transparency 0 with brick.png gives
                // "8355711-brick.png".
                int trgb = Util.ColorTransparencyToInt(color, transparency);
                string s = trgb.ToString();

                if (null != bitmap)
                {
                    s += "-" + bitmap;
                }

                // A new key gets the next index and a repeated key keeps its first index, so each
                // material is written to the MTL only once.
                if (!ContainsKey(s))
                {
                    this[s] = Count;
                }

                // A change is reported only against the previous call, not against all keys, so
                // switching back to an earlier material records another marker.
                bool changed = !_current.Equals(s);
                _current = s;

                return changed;
            }
        }

        /// <summary>
        /// Appends a three-int marker record (-1, trgb, bitmap index or -1) to _triangles. Facet
        /// records never start with -1 because vertex indices are non-negative, and that is how
        /// ExportTo tells the two record kinds apart.
        /// </summary>
        void StoreColorAndTextureTransparency(Color color, int transparency, int bitmapIdx)
        {
            _triangles.Add(-1);
            _triangles.Add(Util.ColorTransparencyToInt(color, transparency));
            _triangles.Add(bitmapIdx);
        }

        /// <summary>
        /// Writes one newmtl block for a lookup key, splitting the key at its first '-' into the
        /// trgb value and the texture name. The trgb part never contains a '-', so a texture name
        /// that contains dashes stays intact.
        /// </summary>
        private static void EmitColorTransparency(
          StreamWriter s,
          string key)
        {
            int transparency;
            string texture = null;

            int i = key.IndexOf('-');
            int trgb;
            if (-1 < i)
            {
                trgb = int.Parse(key.Substring(0, i));
                texture = key.Substring(i + 1);
            }
            else
            {
                trgb = int.Parse(key);
            }

            Color color
              = Util.IntToColorTransparency(trgb, out transparency);

            // The name is built before the transparency override below so that it matches the
            // usemtl names that SetColorTransparency derives from the unmodified trgb.
            string matname = Util.ColorTransparencyString(color, transparency);

            if (_more_transparent && 0 < transparency)
            {
                // Only the opacity written to the MTL changes here; the material name keeps the
                // original transparency.
                transparency = 100;
            }

            if (texture == null)
            {
                // Each channel is divided by 256, so 127 becomes 0.49609375. The d value is
                // opacity: transparency 30 gives (100 - 30) / 100 = 0.7.
                s.WriteLine(_mtl_newmtl_d,
                  matname, color.Red / 256.0, color.Green / 256.0, color.Blue / 256.0,
                  (100 - transparency) / 100.0);
            }
            else
            {
                matname += "-" + texture;
                s.WriteLine(_mtl_newmtl_dt,
                  matname, color.Red / 256.0, color.Green / 256.0, color.Blue / 256.0,
                  (100 - transparency) / 100.0, texture);
            }
        }

        /// <summary>
        /// Coordinates are written as integer millimetres, not in the internal feet.
        /// </summary>
        private static void EmitVertex(StreamWriter s, PointInt p)
        {
            s.WriteLine(_mtl_vertex, p.X, p.Y, p.Z);
        }

        static void EmitUV(StreamWriter s, UV uv)
        {
            s.WriteLine(_mtl_uv, uv.U, uv.V);
        }

        /// <summary>
        /// Produces the same name as EmitColorTransparency (transparency then RGB in hex, plus an
        /// optional "-bitmap"), so every usemtl line matches a newmtl entry.
        /// </summary>
        private static void SetColorTransparency(
          StreamWriter s,
          int trgb,
          string bitmap)
        {
            int transparency;
            Color color = Util.IntToColorTransparency(
              trgb, out transparency);

            string matname = Util.ColorTransparencyString(
              color, transparency);

            if (null != bitmap)
            {
                matname += "-" + bitmap;
            }
            s.WriteLine(_mtl_usemtl, matname);
        }

        /// <summary>
        /// Adds 1 to every index because OBJ indices are 1-based, while the stored vertex and UV
        /// indices start at 0.
        /// </summary>
        static void EmitFacet(StreamWriter s,
          int t1, int u1, int t2, int u2, int t3, int u3)
        {
            s.WriteLine(_mtl_face, t1 + 1, u1 + 1, t2 + 1, u2 + 1, t3 + 1, u3 + 1);
        }

        /// <summary>
        /// Extensions are compared case-sensitively, so ".OBJ", for example, is not kept.
        /// </summary>
        bool FileToKeep(string fileName)
        {
            string ext = System.IO.Path.GetExtension(fileName);
            return ".obj" == ext || ".mtl" == ext
              || ".rvt" == ext || ".rfa" == ext
              || ".txt" == ext || ".dll" == ext
              || ".pdb" == ext || ".xml" == ext
              || ".json" == ext || ".zip" == ext
              || ".log" == ext;
        }

        /// <summary>
        /// Deletes every file in the working folder whose extension is not kept and whose name is
        /// not a bitmap used by some material. Textures that were unpacked from zips or copied but
        /// never referenced are removed here, so this must run after all meshes have been
        /// processed.
        /// </summary>
        void CleanUpModelDir()
        {
            DirectoryInfo dir = new DirectoryInfo(_workingDirectory);

            foreach (System.IO.FileInfo fileInfo in dir.GetFiles())
            {
                if (FileToKeep(fileInfo.Name))
                {
                    continue;
                }
                else if (!_bitmaps.Contains(fileInfo.Name))
                {
                    fileInfo.Delete();
                }
            }
        }

        // Address zip-based textures
        void HandleTextureZip(string path)
        {
            // Scans only the top level of the model file's folder.
            DirectoryInfo dir = new DirectoryInfo(path);

            foreach (System.IO.FileInfo fileInfo in dir.GetFiles())
            {
                // result.zip is deleted instead of being unpacked.
                if (fileInfo.Name == "result.zip")
                {
                    fileInfo.Delete();
                }
                else if (System.IO.Path.GetExtension(fileInfo.Name).ToLower() == ".zip")
                {
                    Console.WriteLine("Processing: " + fileInfo.FullName);

                    // Each archive is extracted into a folder named after it next to the archive,
                    // and ProcessDir then flattens that folder into the working folder.
                    string fullZipToPath = System.IO.Path.Combine(path, System.IO.Path.GetFileNameWithoutExtension(fileInfo.Name));
                    Directory.CreateDirectory(fullZipToPath);

                    ZipFile.ExtractToDirectory(System.IO.Path.Combine(path, fileInfo.Name), fullZipToPath);

                    ProcessDir(fullZipToPath);
                    // Removes the extraction folder once ProcessDir returns, with any file it left there.
                    Directory.Delete(fullZipToPath, true);
                }
            }
        }

        /// <summary>
        /// Moves files from path and all its subfolders into the working folder without keeping the
        /// folder structure. Spaces in names become underscores, which matches the bitmap names
        /// written to the MTL.
        /// </summary>
        void ProcessDir(string path)
        {
            Console.WriteLine("ProcessDir: " + path);

            DirectoryInfo dir = new DirectoryInfo(path);

            foreach (System.IO.FileInfo fileInfo in dir.GetFiles())
            {
                string outputFileName = _workingDirectory + fileInfo.Name.Replace(' ', '_');
                // The first file with a given name wins; a later file with the same name is
                // neither copied nor deleted from its source.
                if (!File.Exists(outputFileName))
                {
                    File.Copy(fileInfo.FullName, outputFileName);
                    fileInfo.Delete();
                }
            }

            foreach (DirectoryInfo subDirInfo in dir.GetDirectories())
            {
                ProcessDir(System.IO.Path.Combine(path, subDirInfo.Name));
                // Each subfolder is deleted recursively after its files have been processed.
                subDirInfo.Delete(true);
            }
        }

        /// <summary>
        /// Unpacks texture archives before any export callback runs, so those textures already sit
        /// in the working folder when meshes arrive.
        /// </summary>
        public ObjExporter(Document document, string workingDirectory, bool more_transparent = false)
        {
            _exportedDocument = document;
            _workingDirectory = workingDirectory;
            Directory.CreateDirectory(_workingDirectory);

            // Later paths are joined by concatenation, so without this trailing backslash the
            // folder and file names would run together.
            if (!_workingDirectory.EndsWith("\\"))
            {
                _workingDirectory = _workingDirectory + "\\";
            }

            _more_transparent = more_transparent;

            // The identity at the bottom of the stack gives the first OnInstanceBegin something to
            // multiply onto, and keeps Peek valid for meshes outside any instance.
            _transformationStack.Push(Transform.Identity);

            Console.WriteLine("HandleTextureZip");
            // Looks for texture archives beside the model file, not in the working folder.
            HandleTextureZip(System.IO.Path.GetDirectoryName(document.PathName));

            _vertices = new VertexLookupInt();
            _triangles = new List<int>();
            _color_transparency_lookup = new ColorTransparencyLookup();
        }

        /// <summary>
        /// Write the collected materials, vertices, UVs and faces to the
        /// preview OBJ and MTL files and return the names of the files produced.
        /// </summary>
        public List<string> ExportTo()
        {
            string mtlFileName = null;

            Console.WriteLine(_modelname + ".mtl");
            mtlFileName = _workingDirectory + _modelname + ".mtl";
            if (File.Exists(mtlFileName))
            {
                File.Delete(mtlFileName);
            }

            // Writes one newmtl block per distinct key, in first-seen order.
            using (StreamWriter s = new FormattingStreamWriter(mtlFileName, CultureInfo.InvariantCulture))
            {
                foreach (string key in _color_transparency_lookup.Keys)
                {
                    EmitColorTransparency(s, key);
                }
            }

            string objFileName = _workingDirectory + _modelname + ".obj";
            if (File.Exists(objFileName))
            {
                File.Delete(objFileName);
            }

            using (StreamWriter s = new FormattingStreamWriter(objFileName, CultureInfo.InvariantCulture))
            {
                Console.WriteLine(_modelname + ".obj");
                // References the MTL by file name only, so the two files must stay in the same
                // folder.
                s.WriteLine(_mtl_mtllib, System.IO.Path.GetFileName(mtlFileName));

                Console.WriteLine("EmitVertex");
                // The emission order must match the indices AddVertex handed out. This relies on
                // the dictionary enumerating keys in insertion order, since no key is ever
                // removed.
                foreach (PointInt p in _vertices.Keys)
                {
                    EmitVertex(s, p);
                }

                Console.WriteLine("EmitUV");
                // UVs are written without deduplication, one per polymesh UV in arrival order,
                // which matches the offsets stored by StorePolyMeshTriangle.
                foreach (UV uv in _polyMeshUVs)
                {
                    EmitUV(s, uv);
                }

                Console.WriteLine("EmitFacet");
                int i = 0;
                int n = _triangles.Count;

                // Records vary in length: a marker takes three ints and a facet takes six (three
                // vertex indices, then three UV indices), so the first value decides how far to
                // read.
                while (i < n)
                {
                    int i1 = _triangles[i++];
                    int i2 = _triangles[i++];
                    int i3 = _triangles[i++];

                    if (-1 == i1)
                    {
                        // Colour change marker: trgb value and optional bitmap index
                        string bitmap = null;
                        // A negative bitmap index marks an untextured material.
                        if (0 <= i3)
                        {
                            bitmap = GetBitmap(i3);
                        }
                        SetColorTransparency(s, i2, bitmap);
                    }
                    else
                    {
                        int u1 = _triangles[i++];
                        int u2 = _triangles[i++];
                        int u3 = _triangles[i++];
                        EmitFacet(s, i1, u1, i2, u2, i3, u3);
                    }
                }
            }

            Console.WriteLine("CleanUpModelDir");
            // Runs after both files are written, so those files are kept by their extension and
            // the referenced bitmaps by their name.
            CleanUpModelDir();

            // The returned names are relative to the working folder.
            List<string> files = new List<string>();
            files.Add(_modelname + ".obj");
            files.Add(_modelname + ".mtl");
            files.AddRange(_bitmaps);
            return files;
        }

        public bool GetContainGeometry()
        {
            return _containsGeometry;
        }


        /// <summary>
        /// Aggregates unique colours until a complete triangle is ready to be stored.
        /// </summary>
        void StorePolyMeshTriangles(PolymeshTopology polymesh, Material m, AssetPropertyString bitmapPath)
        {
            // Without a material, the mesh gets the default grey and is fully opaque.
            Color color = (null == m) ? DEFAULT_COLOR : m.Color;
            int transparency = (null == m) ? 0 : m.Transparency;

            Debug.Assert(0 <= transparency, "expected non-negative transparency");
            Debug.Assert(100 >= transparency, "expected transparency between 0 and 100");

            string bitmapStr = null;
            // Of the '|'-separated paths, the first whose file exists under the shared textures
            // folder is chosen. If none exists, the name from the last path is kept.
            if (bitmapPath != null)
            {
                // Seems there can be multiple paths (like RGBPhongNormalmap vs RGBPhongMap)

                string[] paths = bitmapPath.Value.Split('|');

                // bitmapPath.Value could be multiple
                // For example, RGBPhongNormalmap often has multiple bitmaps, can't just look at RGBPhongMap...

                foreach (string path in paths)
                {
                    // Forward slashes become backslashes and doubled backslashes are collapsed
                    // once, so relative and absolute forms can be compared against the same folder
                    // prefix.
                    String p = path.Replace("/", "\\")
                                    .Replace("\\\\", "\\");
                    var programPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) + "\\Autodesk Shared\\Materials\\Textures\\";
                    string fileName;
                    // Relative paths are resolved against the shared textures folder; for example,
                    // "sub/brick.png" becomes that folder plus sub\brick.png.
                    if (p.StartsWith(programPath))
                    {
                        fileName = p;
                    }
                    else
                    {
                        fileName = programPath + p;
                    }
                    // Keeps only the file name, with spaces turned into underscores, which is the
                    // same name CopyBitmapFile gives the copied file.
                    bitmapStr = System.IO.Path.GetFileName(path).Replace(' ', '_');
                    if (File.Exists(fileName))
                    {
                        break;
                    }
                }
            }

            // A marker is stored only when the material key differs from the previous mesh's key,
            // so consecutive meshes with the same material share one usemtl line.
            if (_color_transparency_lookup.AddColorTransparency(color, transparency, bitmapStr))
            {
                int bitmapIdx = -1;
                if (null != bitmapStr)
                {
                    bitmapIdx = StoreBitmap(bitmapStr);
                }
                StoreColorAndTextureTransparency(color, transparency, bitmapIdx);
            }

            foreach (PolymeshFacet t in polymesh.GetFacets())
            {
                StorePolyMeshTriangle(t);
            }
        }


        /// <summary>
        /// Appends a six-int facet record: three global vertex indices from the deduplicating
        /// lookup, followed by three UV indices.
        /// </summary>
        void StorePolyMeshTriangle(PolymeshFacet facet)
        {
            _containsGeometry = true;

            foreach (int j in facet.GetVertices())
            {
                // Facet indices are local to the current polymesh, so they index the list that
                // StorePolyMeshVertices has just rebuilt.
                XYZ p = _polyMeshVertices[j];
                PointInt q = new PointInt(p);

                _triangles.Add(_vertices.AddVertex(q));
            }

            // Use the scaled UV coordinates (+ needed offset of previous ones)
            _triangles.Add(_currentUVIdx + facet.V1);
            _triangles.Add(_currentUVIdx + facet.V2);
            _triangles.Add(_currentUVIdx + facet.V3);
        }


        /// <summary>
        /// Represent RGB colour values as integers
        /// for use as dictionary keys.
        /// </summary>
        static class Util
        {
            /// <summary>
            /// Return a string for a real number
            /// formatted to two decimal places.
            /// </summary>
            public static string RealString(double a)
            {
                // Formats with at most two decimals and no trailing zeros, in the current culture:
                // 1.256 gives "1.26" and 2.0 gives "2".
                return a.ToString("0.##");
            }


            /// <summary>
            /// Return a string for an XYZ point or vector
            /// formatted to two decimal places.
            /// </summary>
            public static string PointString(XYZ p)
            {
                return string.Format("({0},{1},{2})",
                  RealString(p.X),
                  RealString(p.Y),
                  RealString(p.Z));
            }


            static int ColorToInt(Color color)
            {
                // Packs the 8-bit channels as 0xRRGGBB; grey (127,127,127) gives 0x7F7F7F =
                // 8355711.
                return (((int)color.Red) << 16) | (((int)color.Green) << 8) | ((int)color.Blue);
            }


            public static int ColorTransparencyToInt(Color color, int transparency)
            {
                Debug.Assert(0 <= transparency,
                  "expected non-negative transparency");

                Debug.Assert(100 >= transparency,
                  "expected transparency between 0 and 100");

                // Transparency goes into the top byte. Values from 0 to 100 keep that byte below
                // 0x80, so the result stays a positive int; for example, grey at 50 gives
                // 0x327F7F7F = 847216511.
                uint trgb = (uint)(transparency << 24 | ColorToInt(color));

                Debug.Assert(int.MaxValue > trgb,
                  "expected trgb smaller than max int");

                return (int)trgb;
            }


            static Color IntToColor(int rgb)
            {
                return new Color(
                  (byte)((rgb & 0xFF0000) >> 16),
                  (byte)((rgb & 0x00FF00) >> 8),
                  (byte)((rgb & 0x0000FF)));
            }


            public static Color IntToColorTransparency(int trgb, out int transparency)
            {
                // Masks the top byte and shifts it as an unsigned value so that no sign bits are
                // pulled in; 847216511 gives back transparency 50.
                transparency = (int)(((uint)(trgb & unchecked((int)0xFF000000))) >> 24);

                return IntToColor(trgb);
            }

            static string ColorString(Color color)
            {
                return color.Red.ToString("X2")
                  + color.Green.ToString("X2")
                  + color.Blue.ToString("X2");
            }

            public static string ColorTransparencyString(
              Color color,
              int transparency)
            {
                // Two hex digits of transparency followed by RRGGBB: grey at 50 gives "327F7F7F",
                // and grey at 0 gives "007F7F7F".
                return transparency.ToString("X2") + ColorString(color);
            }
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public bool Start()
        {
            var programPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) + "\\Autodesk Shared\\Materials\\Textures\\";

            Console.WriteLine("Autodesk Shared Materials Textures: " + programPath);

            // Returning true lets the export run; the path above is only logged.
            return true;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public void Finish()
        {
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public bool IsCanceled()
        {
            // The export is never cancelled from here.
            return false;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>   
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>   
        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// called for every element even for instances and types
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            // Pushed for every element, including types, so the top of the stack is the innermost
            // element currently being exported.
            _elementStack.Push(elementId);
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>        
        public void OnElementEnd(ElementId elementId)
        {
            _elementStack.Pop();
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// called per instance if not overridden to skip
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            // Composes the parent transform with the instance's own transform, so points inside
            // nested instances end up in model coordinates. OnInstanceEnd pops it.
            _transformationStack.Push(_transformationStack.Peek().Multiply(node.GetTransform()));
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>  
        public void OnInstanceEnd(InstanceNode node)
        {
            _transformationStack.Pop();
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>        
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // A link is handled like an instance, adding the link's placement transform on top of
            // the current one. Its element and material ids belong to the linked document.
            _transformationStack.Push(_transformationStack.Peek().Multiply(node.GetTransform()));
            _documentStack.Push(_exportedDocument);
            _exportedDocument = node.GetDocument();
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary> 
        public void OnLinkEnd(LinkNode node)
        {
            _transformationStack.Pop();
            _exportedDocument = _documentStack.Pop();
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>        
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }


        #region Revit API implementation to copy vertex data to our own data structures

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public void OnRPC(RPCNode node)
        {
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>
        public void OnLight(LightNode node)
        {
        }

        /// <summary>
        /// Specified by the ExportContext client
        /// </summary>        
        public void OnMaterial(MaterialNode node)
        {
            // Applies to every polymesh that follows until the next material node.
            _currentMaterialId = node.MaterialId;
        }

        /// <summary>
        /// Mid grey, used when a mesh has no material and as the initial key of the colour lookup.
        /// </summary>
        private static Color DEFAULT_COLOR = new Color(127, 127, 127);

        /// <summary>
        /// Copy coordinates from polymesh nodes
        /// Specified by the ExportContext client
        /// </summary>        
        public void OnPolymesh(PolymeshTopology node)
        {
            // Taken before this mesh's UVs are appended, so it is the offset of the mesh's first
            // UV in the shared list.
            _currentUVIdx = _polyMeshUVs.Count;

            // The vertices must be stored before the facets that index them are read.
            StorePolyMeshVertices(node);

            Material m = GetMaterial();

            AssetPropertyDistance scaleX, scaleY;
            AssetPropertyString bitmapPath
              = RevitViewUtils.GetTexture(_exportedDocument, m, ENGINEERING_DIFFUSE_ASSET, out scaleX,
                out scaleY);

            if (null != bitmapPath)
            {
                // Copies the texture into the working folder. The name used in the MTL is chosen
                // separately in StorePolyMeshTriangles, using the same path rules.
                CopyBitmapFile(bitmapPath);
            }

            // UVs are appended even for untextured meshes, which keeps the offset scheme the same
            // for every polymesh.
            StoreUvs(node, scaleX, scaleY);
            StorePolyMeshTriangles(node, m, bitmapPath);
        }

        void StoreUvs(PolymeshTopology polymesh, AssetPropertyDistance scaleX, AssetPropertyDistance scaleY)
        {
            for (int i = 0; i < polymesh.NumberOfUVs; i++)
            {
                UV uv = polymesh.GetUV(i);

                double U = uv.U;
                double V = uv.V;

                // Only when both real-world scales are present does the UV become a repeat count:
                // internal feet are converted to metres and divided by the scale. For example, U =
                // 3.28084 ft is 1 m, which becomes 2 with a 0.5 m scale; otherwise the raw UV is
                // kept.
                if (scaleX != null && scaleY != null)
                {
                    double scaleXInMeters
                      = UnitUtils.Convert(scaleX.Value,
                        scaleX.GetUnitTypeId(),
                        UnitTypeId.Meters);
                    double xInMeters
                      = UnitUtils.ConvertFromInternalUnits(
                        uv.U, UnitTypeId.Meters);
                    U = xInMeters / scaleXInMeters;

                    double scaleYInMeters
                      = UnitUtils.Convert(scaleY.Value,
                        scaleY.GetUnitTypeId(),
                        UnitTypeId.Meters);
                    double yInMeters
                      = UnitUtils.ConvertFromInternalUnits(
                        uv.V, UnitTypeId.Meters);
                    V = yInMeters / scaleYInMeters;
                }

                _polyMeshUVs.Add(new UV(U, V));
            }
        }

        void StorePolyMeshVertices(PolymeshTopology polymesh)
        {
            // A fresh list is used for each mesh because facet indices restart at 0 for every
            // polymesh.
            _polyMeshVertices = new List<XYZ>();

            XYZ p;

            // The innermost transform maps this mesh's points into model coordinates.
            Transform t = _transformationStack.Peek();

            for (int i = 0; i < polymesh.NumberOfPoints; i++)
            {
                p = polymesh.GetPoint(i);
                p = t.OfPoint(p);

                _polyMeshVertices.Add(p);
            }
        }

        /// <summary>
        /// Tries each '|'-separated path in turn, resolved as in StorePolyMeshTriangles. Missing
        /// files are skipped, and copying stops after the first successful copy.
        /// </summary>
        void CopyBitmapFile(AssetPropertyString bitmapPath)
        {
            string[] paths = bitmapPath.Value.Split('|');

            foreach (string path in paths)
            {

                String p = path
                          .Replace("/", "\\")
                          .Replace("\\\\", "\\");
                var programPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86) + "\\Autodesk Shared\\Materials\\Textures\\";

                string inputFilename;

                if (p.StartsWith(programPath))
                {
                    inputFilename = p;
                }
                else
                {
                    inputFilename = programPath + p;
                }

                if (!File.Exists(inputFilename))
                {
                    continue;
                }
                string bitmapFileName = System.IO.Path.GetFileName(inputFilename);
                string outputFileName = _workingDirectory + bitmapFileName.Replace(' ', '_');
                // When the copy already exists, the loop moves on to the next path instead of
                // stopping, so another alternative may still be copied. CleanUpModelDir later
                // removes copies that no material references.
                if (File.Exists(outputFileName))
                {
                    continue;
                }
                File.Copy(inputFilename, outputFileName, true);

                break;
            }
        }

        /// <summary>
        /// Add a unique bitmap filename to our index, if not already known,
        /// and return its index.
        /// </summary>
        int StoreBitmap(string fileName)
        {
            // The linear search keeps one index per distinct name; a repeated name returns its
            // first index.
            int idx = _bitmaps.FindIndex(x => x.Equals(fileName));

            if (-1 == idx)
            {
                _bitmaps.Add(fileName);
                return _bitmaps.Count - 1;
            }
            return idx;
        }

        /// <summary>
        /// Returns the name StoreBitmap recorded at this index, as referenced by a marker record.
        /// </summary>
        string GetBitmap(int idx)
        {
            return _bitmaps[idx];
        }

        Material GetMaterial()
        {
            // Resolves the id from the last OnMaterial call; an invalid or non-material id yields
            // null and triggers the fallback.
            Material material = _exportedDocument.GetElement(_currentMaterialId) as Material;

            if (null == material)
            {
                // MaterialNode.MaterialId contains surface's material id
                // can return InvalidElement
                // in this case should use parent element.
                ElementId lastElementId = _elementStack.Count > 0 ? _elementStack.Peek() : ElementId.InvalidElementId;

                // Falls back to the category material of the innermost element. It returns null
                // when neither source gives a material, and callers then use the default grey.
                if (ElementId.InvalidElementId != lastElementId)
                {
                    var last = _exportedDocument.GetElement(lastElementId);
                    var lastCat = last?.Category;
                    if (null != lastCat)
                    {
                        material = lastCat.Material;
                    }
                }
            }
            return material;
        }

        /// <summary>
        /// Name of the rendering-asset property whose connected asset supplies the texture bitmap
        /// and its scales.
        /// </summary>
        private const string ENGINEERING_DIFFUSE_ASSET = "generic_diffuse";

        #endregion // Revit API implementation to copy vertex data to our own data structures
    }
}
