/*
 * Republishes the document state after a successful Save As, because the active file name can
 * change.
 */
using Autodesk.Revit.DB.Events;
using TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers.Helpers;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers
{
    static class DocumentSavedAsEventHandler
    {
        internal static void Handle(object sender, DocumentSavedAsEventArgs args)
        {
            if (args.Status == RevitAPIEventStatus.Succeeded)
            {
                // The sender of this event is the ApplicationServices Application, so it is
                // wrapped in a UIApplication first.
                var uiApplication = new Autodesk.Revit.UI.UIApplication(sender as Autodesk.Revit.ApplicationServices.Application);
                DocumentStateUpdater.UpdateDocumentState(uiApplication);
            }
        }
    }
}
