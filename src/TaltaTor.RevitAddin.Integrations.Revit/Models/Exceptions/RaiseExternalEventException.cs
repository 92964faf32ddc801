using System;
using Autodesk.Revit.UI;

namespace TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions
{
    /// <summary>
    /// Raise external event errors exception class.
    /// </summary>
    /// <seealso cref="System.Exception" />
    internal class RaiseExternalEventException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RaiseExternalEventException"></see> class.
        /// </summary>
        /// <param name="requestStatus">The status of the request to raise the external event.</param>
        internal RaiseExternalEventException(ExternalEventRequest requestStatus) : base($"Raising the external event failed with request status {requestStatus}")
        {
        }
    }
}
