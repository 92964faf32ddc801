/*
 * Resolves a Revit category to its BuiltInCategory and returns null for a null category.
 */
using System;
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific
{
    internal class CategoryHelpers
    {
        internal static BuiltInCategory? GetBuiltInCategory(Category category)
        {
            if (category == null)
            {
                return null;
            }

            return category.BuiltInCategory;
        }

        /// <summary>
        /// Scans every BuiltInCategory value and returns the first whose numeric value equals the
        /// category id. For example, an id equal to (long)OST_Walls yields OST_Walls, and an id
        /// that matches no value gives null.
        /// </summary>
        internal static BuiltInCategory? GetBuiltInCategoryById(Category category)
        {
            if (category == null)
            {
                return null;
            }

            // Iterate all built-in categories and compare Ids
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            {
                if (ElementIdHelpers.GetValue(category.Id) == (long)bic)
                {
                    return bic;
                }
            }

            return null;
        }
    }
}
