/*
 * Groups parameters under one name; the list stays null unless it is assigned.
 */
using System.Collections.Generic;

namespace TaltaTor.RevitAddin.ParseRfaTemp.Dtos
{
    public class RevitParameterGroupDto
    {
        public string Name { get; set; }
        public List<RevitParameterDto> Parameters { get; set; }
    }
}
