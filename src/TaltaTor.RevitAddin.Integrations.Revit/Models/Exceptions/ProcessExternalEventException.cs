using System;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Enums;

namespace TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions
{
    /// <summary>
    /// Process external event errors exception class.
    /// </summary>
    /// <seealso cref="System.Exception" />
    internal class ProcessExternalEventException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessExternalEventException"></see> class.
        /// </summary>
        /// <param name="error">The error.</param>
        internal ProcessExternalEventException(ProcessExternalEventError error) : base($"Processing the external event failed: {error}")
        {
            Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessExternalEventException"></see> class.
        /// </summary>
        /// <param name="error">The error.</param>
        /// <param name="innerException">The inner exception.</param>
        internal ProcessExternalEventException(ProcessExternalEventError error, Exception innerException) : base($"Processing the external event failed: {error}", innerException)
        {
            Error = error;
        }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public ProcessExternalEventError Error { get; }
    }
}
