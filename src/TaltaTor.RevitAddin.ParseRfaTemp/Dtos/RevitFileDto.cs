/*
 * Carries the data read from one family file: version and unit-system strings, imported CAD names,
 * a geometry flag, types, category, parameter groups, host and a work-plane flag. Types and Groups
 * start empty, while ImportedCadNames stays null until set.
 */
using System.Collections.Generic;

namespace TaltaTor.RevitAddin.ParseRfaTemp.Dtos
{
    public class RevitFileDto
    {
        public string MajorRevitVersion { get; set; }
        public string DisplayUnitSystem { get; set; }
        public List<string> ImportedCadNames { get; set; }
        public bool FileContainsGeometry { get; set; }
        public List<RevitTypeDto> Types { get; set; } = new();
        public IdName<long> Category { get; set; }
        public IList<RevitParameterGroupDto> Groups { get; set; } = new List<RevitParameterGroupDto>();

        public string Host { get; set; }
        public bool WorkplaneBased { get; set; }
    }
}
