/*
 * Republishes the document state whenever a view is activated successfully, since activating a
 * view can also switch the active document.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers.Helpers;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers
{
    static class ViewActivatedEventHandler
    {
        internal static void Handle(object sender, ViewActivatedEventArgs args)
        {
            if (args.Status == RevitAPIEventStatus.Succeeded)
            {
                // Unlike the document events, the sender of this UI event is already a
                // UIApplication.
                var uiApplication = sender as Autodesk.Revit.UI.UIApplication;
                DocumentStateUpdater.UpdateDocumentState(uiApplication);
            }
        }

    }
}
