/*
 * Describes one parameter: its name, GUID, integer id, value and a second object value, storage
 * type, group name, formula details, the instance, read-only, reporting and user-modifiable flags,
 * and its unit and spec identifier strings.
 */
using System;
using TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters;

namespace TaltaTor.RevitAddin.ParseRfaTemp.Dtos
{
    public class RevitParameterDto
    {
        public string Name { get; set; }
        public Guid UniqueIdentifier { get; set; }
        public object Value { get; set; }
        public ParameterStorageType ParameterStorageType { get; set; }
        public string BuiltInParameterGroupName { get; set; }
        public bool CanAssignFormula { get; set; }
        public string Formula { get; set; }
        public int Id { get; set; }
        public bool IsDeterminedByFormula { get; set; }
        public bool IsInstance { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsReporting { get; set; }
        public bool UserModifiable { get; set; }
        public string UnitTypeName { get; set; }
        public string SpecTypeId { get; set; }
        public string UnitTypeId { get; set; }
        public object RevitInternalValue { get; set; }
    }
}
