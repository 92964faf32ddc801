/*
 * Stand-in of the Revit API (not Autodesk's code): a document read from a plain JSON document file,
 * standing for a .rvt or .rfa. The file's form:
 *
 * {
 *   "format": "2024",                       read by BasicFileInfo.Extract
 *   "units": "METRIC",                      DisplayUnitSystem (METRIC or IMPERIAL)
 *   "categoryMaterials": {"OST_Doors": 20}, a category's material, by BuiltInCategory name
 *   "family": {                             only in a family document: the OwnerFamily
 *     "category": "OST_Doors",
 *     "parameters": { PARAMETERS },         the owner family's own parameters
 *     "familyParameters": [{"name", "group", "spec", "storage" (None, Integer, Double, String,
 *        ElementId; default String), "instance", "formula", "guid", "reporting", "readOnly",
 *        "userModifiable", "canAssignFormula"}],
 *     "types": [{"name": "A", "values": {"Width": 3.0, ...}}],   values as in PARAMETERS
 *     "currentType": "A"
 *   },
 *   "elements": [{
 *     "id": 11, "class": "Wall", "name": "...", "uniqueId": "...", "category": "OST_Walls",
 *     "typeId": 10, "levelId": 1, "hostId": 12, "roomId": 30, "fromRoomId": 31, "toRoomId": 32,
 *     "parameters": { PARAMETERS },
 *     "meshes": [{"materialId": 20, "points": [[x, y, z], ...], "facets": [[0, 1, 2], ...],
 *                 "uvs": [[u, v], ...]}],
 *     and per class: Level "elevation"; View/View3D "isTemplate", "canBePrinted" (default true),
 *     "isPerspective"; RevitLinkInstance "link" (a document file beside this one); Material
 *     "color" [r, g, b], "transparency" (0-100), "appearanceAssetId"; AppearanceAssetElement
 *     "diffuse" [r, g, b] (0-1) and "texture" {"path", "scaleX", "scaleY"} (scales in metres);
 *     ElementType "familyName"; FamilySymbol "familyId"; HostObjAttributes
 *     (WallType, ...) "layers" [{"function", "materialId", "width"}], "structuralMaterialIndex",
 *     "variableLayerIndex"
 *   }]
 * }
 *
 * "class" is a class name of this assembly (Level, Wall, WallType, Floor, RoofBase, FamilyInstance,
 * FamilySymbol, Family, View3D, Material, AppearanceAssetElement, CADLinkType, RevitLinkInstance,
 * Room, Stairs, Railing, ModelCurve, ...); any other name gives a plain Element. PARAMETERS maps a
 * BuiltInParameter name or a parameter name to its value: a string is a String, a number a Double
 * in internal units (feet, radians), true/false an Integer 1/0, {"id": n} an ElementId; or the long
 * form {"value": v, "group": "group:...", "spec": "spec:...", "storage": "Integer", "guid": "..."}.
 * Lengths and coordinates are in feet. A type catalog is the .txt beside a .rfa, in Revit's
 * comma-separated form: a header ",Width##LENGTH##MILLIMETERS,...", then a row per type.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal Dictionary<long, Element> elements = new Dictionary<long, Element>();
        internal readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>();
        internal Application application;
        internal JsonElement data;
        internal UI.UIDocument uiDocument;

        public string PathName { get; private set; } = "";

        public string Title => Path.GetFileNameWithoutExtension(PathName);

        public Family OwnerFamily { get; private set; }

        public FamilyManager FamilyManager { get; private set; }

        public DisplayUnit DisplayUnitSystem { get; private set; }

        internal static Document Read(Application application, string path)
        {
            var document = new Document { application = application, PathName = path };
            using (var json = JsonDocument.Parse(File.ReadAllText(path)))
            {
                document.data = json.RootElement.Clone();
            }

            var root = document.data;
            document.DisplayUnitSystem = root.Str("units") == "IMPERIAL" ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC;
            // Only DB's types: asking a UI type under Mono would load WPF.
            var classes = typeof(Element).Assembly.GetTypes().Where(t => t.Namespace?.StartsWith("Autodesk.Revit.DB") == true && typeof(Element).IsAssignableFrom(t)).ToDictionary(t => t.Name);
            foreach (var item in root.Items("elements"))
            {
                var type = classes.TryGetValue(item.Str("class") ?? "", out var found) ? found : typeof(Element);
                document.Add((Element)Activator.CreateInstance(type, true), item);
            }

            if (root.TryGetProperty("family", out var family))
            {
                document.OwnerFamily = new Family();
                document.OwnerFamily.Load(document, family);
                document.FamilyManager = new FamilyManager(family);
            }

            return document;
        }

        internal static Document NewProject(Application application, UnitSystem unitSystem) =>
            new Document { application = application, DisplayUnitSystem = unitSystem == UnitSystem.Imperial ? DisplayUnit.IMPERIAL : DisplayUnit.METRIC };

        internal Element Add(Element element, JsonElement item = default)
        {
            if (item.ValueKind == JsonValueKind.Undefined)
            {
                element.Id = new ElementId(elements.Count == 0 ? 1 : elements.Keys.Max() + 1);
            }

            element.Load(this, item);
            elements[element.Id.Value] = element;
            return element;
        }

        internal Category GetCategory(BuiltInCategory builtInCategory)
        {
            if (!categories.TryGetValue(builtInCategory, out var category))
            {
                category = new Category(builtInCategory);
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("categoryMaterials", out var materials))
                {
                    category.Material = GetElement(materials.Id(builtInCategory.ToString())) as Material;
                }

                categories[builtInCategory] = category;
            }

            return category;
        }

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            var familyName = Path.GetFileNameWithoutExtension(filename);
            if (FindFamily(familyName) != null)
            {
                return false;
            }

            var source = Read(application, filename);
            family = AddFamily(familyName, source);
            foreach (var type in FamilyTypes(source, filename))
            {
                AddSymbol(family, type.Key, type.Value);
            }

            return true;
        }

        public bool LoadFamilySymbol(string filename, string symbolName, out FamilySymbol symbol)
        {
            symbol = null;
            var familyName = Path.GetFileNameWithoutExtension(filename);
            var family = FindFamily(familyName);
            if (family != null && family.GetFamilySymbolIds().Any(id => GetElement(id).Name == symbolName))
            {
                return false;
            }

            var source = Read(application, filename);
            var types = FamilyTypes(source, filename);
            if (!types.TryGetValue(symbolName, out var parameters))
            {
                return false;
            }

            symbol = AddSymbol(family ?? AddFamily(familyName, source), symbolName, parameters);
            return true;
        }

        Family FindFamily(string familyName) => elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == familyName);

        Family AddFamily(string familyName, Document source)
        {
            var family = new Family { Name = familyName, Category = source.OwnerFamily?.Category == null ? null : GetCategory(source.OwnerFamily.Category.BuiltInCategory) };
            return (Family)Add(family);
        }

        FamilySymbol AddSymbol(Family family, string name, List<Parameter> parameters)
        {
            var symbol = new FamilySymbol { Name = name, FamilyId = family.Id, Category = family.Category };
            symbol.parameters.AddRange(parameters);
            return (FamilySymbol)Add(symbol);
        }

        // The family's types with their type parameters' values, then the types of its type catalog.
        static Dictionary<string, List<Parameter>> FamilyTypes(Document source, string filename)
        {
            var types = new Dictionary<string, List<Parameter>>();
            var familyParameters = source.FamilyManager?.GetParameters() ?? new List<FamilyParameter>();
            foreach (var type in source.FamilyManager?.Types ?? Enumerable.Empty<FamilyType>())
            {
                types[type.Name] = familyParameters.Where(p => !p.IsInstance && type.values.ContainsKey(p.Definition.Name))
                    .Select(p => new Parameter(p.Definition, p.StorageType, type.values[p.Definition.Name], p.guid)).ToList();
            }

            var catalog = Path.ChangeExtension(filename, ".txt");
            if (!File.Exists(catalog))
            {
                return types;
            }

            var lines = File.ReadAllLines(catalog).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(c => c.Trim().Trim('"')).ToArray()).ToList();
            foreach (var row in lines.Skip(1))
            {
                var parameters = new List<Parameter>();
                for (int i = 1; i < row.Length && i < lines[0].Length; i++)
                {
                    var header = lines[0][i].Split(new[] { "##" }, StringSplitOptions.None);
                    var familyParameter = familyParameters.FirstOrDefault(p => p.Definition.Name == header[0]);
                    parameters.Add(CatalogValue(header, row[i], familyParameter));
                }

                types[row[0]] = parameters;
            }

            return types;
        }

        static Parameter CatalogValue(string[] header, string text, FamilyParameter familyParameter)
        {
            var spec = familyParameter?.Definition.GetDataType() ?? SpecTypeId.FromCatalog(header.ElementAtOrDefault(1));
            var storage = familyParameter?.StorageType ?? (spec.TypeId == "" && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? StorageType.String : StorageType.Double);
            object value = text;
            if (storage == StorageType.Double)
            {
                var number = double.Parse(text, CultureInfo.InvariantCulture);
                var unit = UnitTypeId.FromCatalog(header.ElementAtOrDefault(2));
                value = unit == null ? number : UnitUtils.ConvertToInternalUnits(number, unit);
            }
            else if (storage == StorageType.Integer)
            {
                value = int.Parse(text, CultureInfo.InvariantCulture);
            }

            return new Parameter(familyParameter?.Definition ?? new Definition(header[0], null, spec), storage, value, familyParameter?.guid);
        }

        public bool Close(bool saveModified)
        {
            application.Close(this);
            return true;
        }

        // Writes the document file as it was read, under the new path.
        public void SaveAs(string filepath)
        {
            File.WriteAllText(filepath, data.ValueKind == JsonValueKind.Object ? data.GetRawText() : "{\"elements\": []}");
            PathName = filepath;
            application.RaiseSavedAs();
        }

        // A renderer is not rebuilt: each view gets a blank placeholder PNG.
        public void ExportImage(ImageExportOptions options)
        {
            foreach (var view in options.views.Select(GetElement).OfType<View>())
            {
                File.WriteAllBytes(options.FilePath + " - " + view.Name + ".png",
                    Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC"));
            }
        }
    }

    public class BasicFileInfo
    {
        public string Format { get; private set; }

        public static BasicFileInfo Extract(string file)
        {
            using (var json = JsonDocument.Parse(File.ReadAllText(file)))
            {
                return new BasicFileInfo { Format = json.RootElement.Str("format") };
            }
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.elements.Values.ToList();
        }

        // The model elements a view shows: those with a category that are not types.
        public FilteredElementCollector(Document document, ElementId viewId)
            : this(document)
        {
            elements = elements.Where(e => e.Category != null && !(e is ElementType));
        }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);

        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));

        FilteredElementCollector Where(Func<Element, bool> filter)
        {
            elements = elements.Where(filter);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
    }

    // Rolling back removes the elements added since Start and brings back those deleted.
    public class Transaction : IDisposable
    {
        readonly Document document;
        Dictionary<long, Element> before;
        TransactionStatus status;

        public Transaction(Document document, string name = null)
        {
            this.document = document;
        }

        public TransactionStatus Start(string name = null)
        {
            before = new Dictionary<long, Element>(document.elements);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => status = TransactionStatus.Committed;

        public TransactionStatus RollBack()
        {
            document.elements = before;
            return status = TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public enum UnitSystem
    {
        Metric,
        Imperial,
    }

    public enum DisplayUnit
    {
        IMPERIAL,
        METRIC,
    }

    public class ElementSet
    {
    }

    internal static class JsonExtensions
    {
        internal static JsonElement? Get(this JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : (JsonElement?)null;

        internal static string Str(this JsonElement element, string name) => element.Get(name)?.GetString();

        internal static double Num(this JsonElement element, string name, double otherwise = 0) => element.Get(name)?.GetDouble() ?? otherwise;

        internal static bool Bool(this JsonElement element, string name, bool otherwise = false) => element.Get(name)?.GetBoolean() ?? otherwise;

        internal static ElementId Id(this JsonElement element, string name) =>
            element.Get(name) is JsonElement value ? new ElementId(value.GetInt64()) : ElementId.InvalidElementId;

        internal static IEnumerable<JsonElement> Items(this JsonElement element, string name) =>
            element.Get(name)?.EnumerateArray() ?? Enumerable.Empty<JsonElement>();
    }
}
