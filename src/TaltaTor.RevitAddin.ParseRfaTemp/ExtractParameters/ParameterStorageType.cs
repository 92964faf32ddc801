/*
 * Names the kinds of value a parameter can hold, with fixed numeric codes.
 */
namespace TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters
{
    public enum ParameterStorageType
    {
        /// <summary>
        /// Zero makes None the default value of an unset field of this type.
        /// </summary>
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4
    }
}
