/*
 * Holds one type's name, integer id and parameter groups, with Groups starting as an empty list.
 */
using System.Collections.Generic;

namespace TaltaTor.RevitAddin.ParseRfaTemp.Dtos
{
    public class RevitTypeDto
    {
        public string Name { get; set; }
        public int Id { get; set; }

        public List<RevitParameterGroupDto> Groups { get; set; } = new List<RevitParameterGroupDto>();
    }
}
