/*
 * Clears the failure messages raised while Revit processes a transaction and deletes the extra
 * elements each message names. Hungry subscribes Swallow to FailuresProcessing and Full
 * unsubscribes it, so the two calls should be paired; subscribing twice attaches the handler
 * twice.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System.Collections.Generic;
using System.Linq;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    public static class WarningSwallower
    {
        public static void Hungry(Application app)
        {
            app.FailuresProcessing += Swallow;
        }

        public static void Full(Application app)
        {
            app.FailuresProcessing -= Swallow;
        }

        public static void Swallow(object sender, FailuresProcessingEventArgs e)
        {
            FailuresAccessor failuresAccessor = e.GetFailuresAccessor();
            IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages().ToList();

            // Ids already queued are tracked across messages, so each element is passed to
            // DeleteElements only once.
            List<ElementId> elementIdsToDelete = new List<ElementId>();

            foreach (FailureMessageAccessor failureMessageAccessor in failureMessages)
            {
                // Any exception for one message is ignored, and the loop moves on to the next
                // message.
                try
                {
                    List<ElementId> newElementIds = new List<ElementId>();
                    foreach (ElementId elementId in failureMessageAccessor.GetAdditionalElementIds())
                    {
                        if (!elementIdsToDelete.Contains(elementId))
                        {
                            elementIdsToDelete.Add(elementId);
                            newElementIds.Add(elementId);
                        }
                    }

                    // The warning is removed before its new elements are deleted, and elements
                    // already handled for earlier messages are left out.
                    failuresAccessor.DeleteWarning(failureMessageAccessor);

                    if (newElementIds.Count > 0)
                    {
                        failuresAccessor.DeleteElements(newElementIds);
                    }
                }
                catch
                { }
            }
        }
    }
}
