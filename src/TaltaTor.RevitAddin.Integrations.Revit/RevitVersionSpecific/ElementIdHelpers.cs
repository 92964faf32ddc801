/*
 * Returns an ElementId's numeric value as a long for id comparisons.
 */
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific
{
    internal class ElementIdHelpers
    {
        internal static long GetValue(ElementId eId)
        {
            return eId.Value;
        }
    }

}
