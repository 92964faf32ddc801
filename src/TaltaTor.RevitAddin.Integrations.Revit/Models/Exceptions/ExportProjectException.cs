using System;

namespace TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions
{
    /// <summary>
    /// Export project errors exception class.
    /// </summary>
    /// <seealso cref="System.Exception" />
    internal class ExportProjectException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExportProjectException"></see> class.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        internal ExportProjectException(string errorMessage) : base(errorMessage)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportProjectException"></see> class.
        /// </summary>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="innerException">The inner exception.</param>
        internal ExportProjectException(string errorMessage, Exception innerException) : base(errorMessage, innerException)
        {
        }
    }
}
