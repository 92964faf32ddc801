/*
 * Converts a Revit ElementId to its long value for DTO fields.
 */
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.ParseRfaTemp.Helpers
{
    internal class ElementIdHelpers
    {
        internal static long GetValue(ElementId eId)
        {
            return eId.Value;
        }
    }
}
