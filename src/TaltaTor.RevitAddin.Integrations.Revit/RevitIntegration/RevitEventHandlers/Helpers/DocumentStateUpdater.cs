/*
 * Builds a snapshot of the active document's file name and its non-template 3D views, then hands
 * it to the WebSocket server. When there is no active document, the name is null and the view list
 * stays empty, so listeners can see that nothing is open.
 */
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;
using TaltaTor.RevitAddin.Integrations.Revit.RevitVersionSpecific;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.RevitEventHandlers.Helpers
{
    static class DocumentStateUpdater
    {
        public static void UpdateDocumentState(UIApplication uiApplication)
        {
            var documentPath = uiApplication.ActiveUIDocument?.Document?.PathName;
            var documentFileName = documentPath != null ? Path.GetFileName(documentPath) : null;
            IEnumerable<DocumentStateView> viewList = Enumerable.Empty<DocumentStateView>();
            if (documentFileName != null)
            {
                var views = RevitUtils.GetAll3dViews(uiApplication.ActiveUIDocument?.Document);
                // Select is deferred, so views are mapped to id and name pairs only when the
                // payload's Views is enumerated.
                viewList = views.Select(x => new DocumentStateView { Id = ElementIdHelpers.GetValue(x.Id), Name = x.Name });
            }

            WebSocketServer.SetDocumentState(new DocumentStatePayload { ActiveDocument = documentFileName, Views = viewList });
        }
    }
}
