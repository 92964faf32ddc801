/*
 * Derives two common element properties, fire rating and function, as CalculatedProperty values
 * read from Revit parameters. Each method falls back from one source to another when the first has
 * no value. When no source gives a value, the method returns null instead of a property.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using TaltaTor.RevitAddin.Integrations.Revit.ExportRevitProject.Dtos;
using TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;


namespace TaltaTor.RevitAddin.Integrations.Revit
{
    internal class GetCommonProperties
    {
        private static CalculatedProperty CreateCalculatedProperty(string name, string value)
        {
            return new CalculatedProperty()
            {
                Name = name,
                Value = value,
            };
        }

        /// <summary>
        /// Family instances read the door fire rating from their type first and then from the
        /// instance itself. Walls read the fire rating from their wall type. Every other element
        /// gets null.
        /// </summary>
        public static CalculatedProperty GetFireRating(Element element)
        {
            string fireRating = null;

            if (element is FamilyInstance familyInstance)
            {
                var symbol = familyInstance.Symbol;
                
                if (symbol != null)
                {
                    fireRating = symbol.GetParameterValueAsString(BuiltInParameter.DOOR_FIRE_RATING) ?? familyInstance.GetParameterValueAsString(BuiltInParameter.DOOR_FIRE_RATING);
                }
            }
            else if (element is Wall wall)
            {
                fireRating = wall.GetTypeParameterValueAsString(BuiltInParameter.FIRE_RATING);
            }

            if (fireRating == null)
            {
                return null;
            }

            return CreateCalculatedProperty("Fire Rating", fireRating);
        }

        public static CalculatedProperty GetFunction(Element element)
        {
            var functionParameter = element.GetTypeParameterValueAsString(BuiltInParameter.FUNCTION_PARAM);
            // When the element's type has no function value, a family instance with a host takes
            // the function from its host's type instead.
            if (functionParameter == null && element is FamilyInstance familyInstance && familyInstance.Host != null)
            {
                functionParameter = familyInstance.Host.GetTypeParameterValueAsString(BuiltInParameter.FUNCTION_PARAM);
            }
            if (functionParameter == null)
            {
                return null;
            }

            return CreateCalculatedProperty("Function", functionParameter);
        }
    }
}
