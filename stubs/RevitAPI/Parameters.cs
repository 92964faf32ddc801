/*
 * Stand-in of the Revit API (not Autodesk's code): parameters, family parameters and types, and
 * units. Internal units are feet, square and cubic feet and radians; the type ids are this
 * stand-in's own ("spec:length-1.0.0", "unit:millimeters-1.0.0", "group:dimensions").
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId,
    }

    public class Definition
    {
        readonly ForgeTypeId group;
        readonly ForgeTypeId spec;

        internal Definition(string name, ForgeTypeId group, ForgeTypeId spec)
        {
            Name = name;
            this.group = group ?? new ForgeTypeId("");
            this.spec = spec ?? new ForgeTypeId("");
        }

        public string Name { get; }

        public ForgeTypeId GetGroupTypeId() => group;

        public ForgeTypeId GetDataType() => spec;
    }

    public class Parameter
    {
        readonly object value;
        internal readonly Guid? guid;

        internal Parameter(Definition definition, StorageType storageType, object value, Guid? guid)
        {
            Definition = definition;
            StorageType = storageType;
            this.value = value;
            this.guid = guid;
        }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsShared => guid != null;

        /// <summary>
        /// An unshared parameter gives Guid.Empty in this stub, unlike Revit, which throws when
        /// GUID is read on a parameter that is not shared.
        /// </summary>
        public Guid GUID => guid ?? Guid.Empty;

        public string AsString() => value as string;

        public double AsDouble() => value is double d ? d : 0;

        public int AsInteger() => value is int i ? i : 0;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>
        /// Doubles are always formatted in metric units whatever the document's units, and other
        /// values by ToString, so an ElementId shows as its number. Revit formats by the document's
        /// units and shows an element id parameter as the element's name.
        /// </summary>
        public string AsValueString() => value is double d
            ? UnitFormatUtils.Format(new Units(UnitSystem.Metric), Definition.GetDataType(), d, false)
            : value?.ToString();

        internal static Parameter Read(string name, JsonElement json)
        {
            var value = json.Get("value") ?? json;
            var storage = Kind(value, json.Str("storage"));
            return new Parameter(new Definition(name, Id(json.Str("group")), Id(json.Str("spec"))), storage, Value(value, storage), ReadGuid(json.Str("guid")));
        }

        internal static ForgeTypeId Id(string typeId) => typeId == null ? null : new ForgeTypeId(typeId);

        internal static Guid? ReadGuid(string guid) => guid == null ? null : new Guid(guid);

        internal static StorageType Kind(JsonElement value, string storage = null) =>
            storage != null ? (StorageType)Enum.Parse(typeof(StorageType), storage)
            : value.ValueKind switch
            {
                JsonValueKind.String => StorageType.String,
                JsonValueKind.Number => StorageType.Double,
                JsonValueKind.True or JsonValueKind.False => StorageType.Integer,
                JsonValueKind.Object => StorageType.ElementId,
                _ => StorageType.None,
            };

        internal static object Value(JsonElement value, StorageType storage) => storage switch
        {
            StorageType.String => value.GetString(),
            StorageType.Double => value.GetDouble(),
            StorageType.Integer => value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetBoolean() ? 1 : 0,
            StorageType.ElementId => value.Id("id"),
            _ => null,
        };
    }

    public class FamilyParameter
    {
        internal readonly Guid? guid;

        internal FamilyParameter(JsonElement json)
        {
            Definition = new Definition(json.Str("name"), Parameter.Id(json.Str("group")), Parameter.Id(json.Str("spec")));
            StorageType = (StorageType)Enum.Parse(typeof(StorageType), json.Str("storage") ?? "String");
            guid = Parameter.ReadGuid(json.Str("guid"));
            IsInstance = json.Bool("instance");
            Formula = json.Str("formula");
            CanAssignFormula = json.Bool("canAssignFormula", true);
            IsReadOnly = json.Bool("readOnly");
            IsReporting = json.Bool("reporting");
            UserModifiable = json.Bool("userModifiable", true);
        }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        public bool IsShared => guid != null;

        /// <summary>
        /// As with Parameter.GUID, an unshared family parameter gives Guid.Empty here, where Revit
        /// throws.
        /// </summary>
        public Guid GUID => guid ?? Guid.Empty;

        public bool IsInstance { get; }

        public string Formula { get; }

        public bool IsDeterminedByFormula => Formula != null;

        public bool CanAssignFormula { get; }

        public bool IsReadOnly { get; }

        public bool IsReporting { get; }

        public bool UserModifiable { get; }

        public ForgeTypeId GetUnitTypeId() => UnitTypeId.ForSpec(Definition.GetDataType(), UnitSystem.Metric);
    }

    public class FamilyType
    {
        internal readonly Dictionary<string, object> values;

        internal FamilyType(string name, Dictionary<string, object> values)
        {
            Name = name;
            this.values = values;
        }

        public string Name { get; internal set; }

        public double? AsDouble(FamilyParameter parameter) => Get(parameter) as double?;

        public int? AsInteger(FamilyParameter parameter) => Get(parameter) as int?;

        public string AsString(FamilyParameter parameter) => Get(parameter) as string;

        public ElementId AsElementId(FamilyParameter parameter) => Get(parameter) as ElementId;

        object Get(FamilyParameter parameter) => values.TryGetValue(parameter.Definition.Name, out var value) ? value : null;
    }

    public class FamilyManager
    {
        readonly List<FamilyParameter> parameters;
        readonly List<FamilyType> types;

        internal FamilyManager(JsonElement family)
        {
            parameters = family.Items("familyParameters").Select(p => new FamilyParameter(p)).ToList();
            types = family.Items("types").Select(t => new FamilyType(t.Str("name"),
                t.Get("values")?.EnumerateObject().ToDictionary(v => v.Name, v =>
                    Parameter.Value(v.Value, parameters.FirstOrDefault(p => p.Definition.Name == v.Name)?.StorageType ?? Parameter.Kind(v.Value)))
                ?? new Dictionary<string, object>())).ToList();
            CurrentType = types.FirstOrDefault(t => t.Name == family.Str("currentType")) ?? types.FirstOrDefault();
        }

        public FamilyType CurrentType { get; }

        public IEnumerable<FamilyType> Types => types;

        public IList<FamilyParameter> GetParameters() => parameters;

        /// <summary>
        /// Only renames in memory, with no transaction and no check that another type already has
        /// the name. Revit needs an open transaction and rejects a name already in use.
        /// </summary>
        public void RenameCurrentType(string typeName) => CurrentType.Name = typeName;
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId;
        }

        public string TypeId { get; }

        public bool NameEquals(ForgeTypeId other) => Unversioned(TypeId) == Unversioned(other.TypeId);

        static string Unversioned(string typeId) => Regex.Replace(typeId, @"-[\d.]+$", "");

        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;

        public override int GetHashCode() => TypeId.GetHashCode();

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = Spec("length");
        public static ForgeTypeId Area { get; } = Spec("area");
        public static ForgeTypeId Volume { get; } = Spec("volume");
        public static ForgeTypeId Angle { get; } = Spec("angle");
        public static ForgeTypeId Weight { get; } = Spec("weight");
        public static ForgeTypeId MassDensity { get; } = Spec("massDensity");
        public static ForgeTypeId ThermalConductivity { get; } = Spec("thermalConductivity");
        public static ForgeTypeId HvacPressure { get; } = Spec("hvacPressure");
        public static ForgeTypeId PipingPressure { get; } = Spec("pipingPressure");
        public static ForgeTypeId ElectricalPower { get; } = Spec("electricalPower");
        public static ForgeTypeId Flow { get; } = Spec("flow");
        public static ForgeTypeId AngularSpeed { get; } = Spec("angularSpeed");
        public static ForgeTypeId Moment { get; } = Spec("moment");
        public static ForgeTypeId Time { get; } = Spec("time");
        public static ForgeTypeId Illuminance { get; } = Spec("illuminance");
        public static ForgeTypeId Current { get; } = Spec("current");
        public static ForgeTypeId ElectricalPotential { get; } = Spec("electricalPotential");
        public static ForgeTypeId ElectricalFrequency { get; } = Spec("electricalFrequency");
        public static ForgeTypeId StructuralFrequency { get; } = Spec("structuralFrequency");
        public static ForgeTypeId Speed { get; } = Spec("speed");
        public static ForgeTypeId Energy { get; } = Spec("energy");
        public static ForgeTypeId SpecificHeat { get; } = Spec("specificHeat");
        public static ForgeTypeId Force { get; } = Spec("force");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = Spec("yesNo");
        }

        static ForgeTypeId Spec(string name) => new ForgeTypeId("spec:" + name + "-1.0.0");

        // A type catalog's column spec: LENGTH, AREA, VOLUME, ANGLE; any other has none.
        internal static ForgeTypeId FromCatalog(string name) => name switch
        {
            "LENGTH" => Length,
            "AREA" => Area,
            "VOLUME" => Volume,
            "ANGLE" => Angle,
            _ => new ForgeTypeId(""),
        };
    }

    public static class UnitTypeId
    {
        // Each unit's count per internal unit, and its symbol.
        internal static readonly Dictionary<string, (double Factor, string Symbol)> Table = new Dictionary<string, (double, string)>();

        public static ForgeTypeId Feet { get; } = Unit("feet", 1, "ft");
        public static ForgeTypeId Inches { get; } = Unit("inches", 12, "in");
        public static ForgeTypeId Millimeters { get; } = Unit("millimeters", 304.8, "mm");
        public static ForgeTypeId Centimeters { get; } = Unit("centimeters", 30.48, "cm");
        public static ForgeTypeId Meters { get; } = Unit("meters", 0.3048, "m");
        public static ForgeTypeId SquareFeet { get; } = Unit("squareFeet", 1, "ft²");
        public static ForgeTypeId SquareMillimeters { get; } = Unit("squareMillimeters", 304.8 * 304.8, "mm²");
        public static ForgeTypeId SquareMeters { get; } = Unit("squareMeters", 0.3048 * 0.3048, "m²");
        public static ForgeTypeId CubicFeet { get; } = Unit("cubicFeet", 1, "ft³");
        public static ForgeTypeId CubicMillimeters { get; } = Unit("cubicMillimeters", 304.8 * 304.8 * 304.8, "mm³");
        public static ForgeTypeId CubicMeters { get; } = Unit("cubicMeters", 0.3048 * 0.3048 * 0.3048, "m³");
        public static ForgeTypeId Degrees { get; } = Unit("degrees", 180 / Math.PI, "°");

        static ForgeTypeId Unit(string name, double factor, string symbol)
        {
            var unit = new ForgeTypeId("unit:" + name + "-1.0.0");
            Table[unit.TypeId] = (factor, symbol);
            return unit;
        }

        // The unit a value of the spec is shown in; null where the spec has none.
        internal static ForgeTypeId ForSpec(ForgeTypeId spec, UnitSystem system)
        {
            var metric = system == UnitSystem.Metric;
            return spec.NameEquals(SpecTypeId.Length) ? (metric ? Millimeters : Feet)
                : spec.NameEquals(SpecTypeId.Area) ? (metric ? SquareMeters : SquareFeet)
                : spec.NameEquals(SpecTypeId.Volume) ? (metric ? CubicMeters : CubicFeet)
                : spec.NameEquals(SpecTypeId.Angle) ? Degrees
                : null;
        }

        // A type catalog's column unit, such as MILLIMETERS or SQUARE_METERS.
        internal static ForgeTypeId FromCatalog(string name) => name == null ? null
            : Table.Keys.Where(id => id.Substring(5).ToLowerInvariant().StartsWith(name.Replace("_", "").ToLowerInvariant() + "-"))
                .Select(id => new ForgeTypeId(id)).FirstOrDefault();
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTypeId.Table[unitTypeId.TypeId].Factor;

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTypeId.Table[unitTypeId.TypeId].Factor;

        public static double Convert(double value, ForgeTypeId currentUnitTypeId, ForgeTypeId desiredUnitTypeId) =>
            ConvertFromInternalUnits(ConvertToInternalUnits(value, currentUnitTypeId), desiredUnitTypeId);
    }

    public class Units
    {
        /// <summary>
        /// Only the unit system is kept, and ForSpec uses it to pick millimetres, square or cubic
        /// metres for Metric and feet-based units otherwise, with degrees for angles in both.
        /// Revit's Units also hold format options per spec, which this stub lacks.
        /// </summary>
        public Units(UnitSystem unitSystem)
        {
            System = unitSystem;
        }

        internal UnitSystem System { get; }
    }

    public static class UnitFormatUtils
    {
        // The value in the display unit of the spec, with its symbol; a plain number where the spec has no unit.
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            var unit = UnitTypeId.ForSpec(specTypeId, units.System);
            return unit == null
                ? value.ToString("0.##", CultureInfo.InvariantCulture)
                : UnitUtils.ConvertFromInternalUnits(value, unit).ToString("0.##", CultureInfo.InvariantCulture) + " " + UnitTypeId.Table[unit.TypeId].Symbol;
        }
    }

    public static class LabelUtils
    {
        // "group:identityData" gives "Identity Data"; no group gives "Other".
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            var name = Regex.Replace(groupTypeId.TypeId, @"^[^:]*:|-[\d.]+$", "");
            return name == "" ? "Other" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Regex.Replace(name, "(?<=[a-z])(?=[A-Z])|_", " "));
        }
    }
}
