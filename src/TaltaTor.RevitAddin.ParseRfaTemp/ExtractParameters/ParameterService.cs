/*
 * Turns Revit family parameter data into plain values and unit labels for the extraction handler.
 * Values are read per storage type: Yes/No becomes a bool, numbers are returned raw or formatted
 * with default metric units, and element ids are resolved to element names. Spec type ids map to
 * short category names, and those names map on to metric unit display names.
 */
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.ParseRfaTemp.Helpers;
using System;


namespace TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters
{
    public class ParameterService
    {
        /// <summary>
        /// Returns null when the storage type is None or unmatched, or the element id resolves to
        /// no element.
        /// </summary>
        public static object GetFamilyParameterValue(
            ParameterStorageType storageType,
            FamilyType familyType, FamilyParameter parameter, bool internalValue, Document document)
        {
            // Fresh default metric units, so formatting ignores the document's own unit settings.
            Units units = new Units(UnitSystem.Metric);


            var familyParameterDataType = parameter.Definition.GetDataType();

            // Checked before the switch because Yes/No values are stored as integers; a missing
            // value gives null == 1, which is false.
            if (familyParameterDataType == SpecTypeId.Boolean.YesNo)
            {
                return familyType.AsInteger(parameter) == 1;
            }

            switch (storageType)
            {
                case ParameterStorageType.None:
                    return null;
                case ParameterStorageType.Integer:
                    return familyType.AsInteger(parameter);
                case ParameterStorageType.Double:
                    var value = familyType.AsDouble(parameter);
                    // A type with no value for the parameter gives null; otherwise internalValue
                    // true returns the raw double in Revit's internal units, and false returns a
                    // string in metric units, e.g. a length of 1.0 internal feet becomes a metric
                    // length string.
                    return value == null ? null : internalValue ? value.Value : UnitFormatUtils.Format(units, parameter.Definition.GetDataType(), value.Value, false);
                case ParameterStorageType.String:
                    return familyType.AsString(parameter);
                case ParameterStorageType.ElementId:
                    var id = familyType.AsElementId(parameter);
                    return document.GetElement(id)?.Name;
            }

            return null;
        }

        /// <summary>
        /// Same mapping for an instance parameter, but without the Yes/No case, and Double values
        /// are always formatted, never raw.
        /// </summary>
        public static object GetParameterValue(ParameterStorageType storageType,
            Parameter parameter, Document document)
        {
            var units = new Units(UnitSystem.Metric);
            switch (storageType)
            {
                case ParameterStorageType.None:
                    return null;
                case ParameterStorageType.Integer:
                    return parameter.AsInteger();
                case ParameterStorageType.Double:
                    return UnitFormatUtils.Format(units, parameter.Definition.GetDataType(), parameter.AsDouble(), false);
                case ParameterStorageType.String:
                    return parameter.AsString();
                case ParameterStorageType.ElementId:
                    var id = parameter.AsElementId();
                    return document.GetElement(id)?.Name;
            }

            return null;
        }

        public static string GetSpecTypeId(FamilyParameter parameter)
        {
            return parameter.Definition.GetDataType().TypeId;
        }

        public static string GetUnitTypeId(FamilyParameter parameter)
        {
            // Any exception from the lookup, such as for a parameter whose spec has no unit,
            // becomes null, as does a null unit id.
            try
            {
                return parameter.GetUnitTypeId()?.TypeId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// NameEquals compares type ids without their version suffix. Specs not listed give an
        /// empty string, which the handler replaces with the raw spec id. Pressure and frequency
        /// each merge two specs under one name.
        /// </summary>
        public static string GetUnitTableName(ForgeTypeId unitType)
        {
            if (unitType.NameEquals(SpecTypeId.Length))
                return "Length";

            if (unitType.NameEquals(SpecTypeId.Weight))
                return "Weight";

            if (unitType.NameEquals(SpecTypeId.Volume))
                return "Volume";

            if (unitType.NameEquals(SpecTypeId.MassDensity))
                return "Density";

            if (unitType.NameEquals(SpecTypeId.ThermalConductivity))
                return "Thermal";

            if (unitType.NameEquals(SpecTypeId.HvacPressure) || unitType.NameEquals(SpecTypeId.PipingPressure))
                return "Pressure";

            if (unitType.NameEquals(SpecTypeId.ElectricalPower))
                return "Power";

            if (unitType.NameEquals(SpecTypeId.Flow))
                return "Flow";

            if (unitType.NameEquals(SpecTypeId.AngularSpeed))
                return "RotationalSpeed";

            if (unitType.NameEquals(SpecTypeId.Angle))
                return "Angle";

            if (unitType.NameEquals(SpecTypeId.Moment))
                return "Torque";

            if (unitType.NameEquals(SpecTypeId.Time))
                return "Time";

            if (unitType.NameEquals(SpecTypeId.Illuminance))
                return "Illuminance";

            if (unitType.NameEquals(SpecTypeId.Current))
                return "ElectricCurrent";

            if (unitType.NameEquals(SpecTypeId.ElectricalPotential))
                return "ElectricPotential";

            if (unitType.NameEquals(SpecTypeId.ElectricalFrequency) || unitType.NameEquals(SpecTypeId.StructuralFrequency))
                return "Frequency";

            if (unitType.NameEquals(SpecTypeId.Speed))
                return "Speed";

            if (unitType.NameEquals(SpecTypeId.Area))
                return "Area";

            if (unitType.NameEquals(SpecTypeId.Energy))
                return "Energy";

            if (unitType.NameEquals(SpecTypeId.SpecificHeat))
                return "SpecificEnergy";

            if (unitType.NameEquals(SpecTypeId.Force))
                return "Force";

            return string.Empty;
        }

        /// <summary>
        /// Maps the names produced by GetUnitTableName to metric unit display names, e.g. "Length"
        /// to "Millimetre"; any other input, including the empty string, returns null. Unlike the
        /// other members it is an instance method.
        /// </summary>
        public string GetMetricUnitNameForUnitType(string unitTypeName)
        {
            switch (unitTypeName)
            {
                case "Length":
                    return "Millimetre";
                case "Weight":
                    return "Kilogram";
                case "Volume":
                    return "Cubic metre";
                case "Density":
                    return "Kilogram per cubic metre";
                case "Thermal":
                    return "K factor (Metric)";
                case "Pressure":
                    return "Pascal";
                case "Power":
                    return "Watt";
                case "Flow":
                    return "litre per second";
                case "RotationalSpeed":
                    return "Revolution per minute";
                case "Angle":
                    return "Degree";
                case "Torque":
                    return "Newton-metre";
                case "Time":
                    return "Seconds";
                case "Illuminance":
                    return "Lux";
                case "ElectricCurrent":
                    return "Amp";
                case "ElectricPotential":
                    return "Volt";
                case "Frequency":
                    return "Hertz";
                case "Speed":
                    return "metre per second";
                case "Area":
                    return "Square metre";
                case "Energy":
                    return "Joule";
                case "SpecificEnergy":
                    return "Joule per kilogram kelvin";
                case "Force":
                    return "Newton";
                default:
                    return null;
            }
        }
    }
}
