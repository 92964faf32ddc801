/*
 * Auto-answers Revit task dialogs. Once activated on a UIApplication, each task dialog raised is
 * closed with an Ok result, until deactivation removes the same handler.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    public static class DialogSuppressor
    {
        public static void ActivateDialogCatching(UIApplication uiapp)
        {
            uiapp.DialogBoxShowing += UIApplication_DialogBoxShowing;
        }

        public static void UIApplication_DialogBoxShowing(object sender,
            DialogBoxShowingEventArgs e)
        {
            // Only task dialogs are overridden; other dialog kinds raise this event but keep their
            // default behavior.
            if (e is TaskDialogShowingEventArgs args)
            {
                args.OverrideResult((int)TaskDialogResult.Ok);
            }
        }

        public static void DeactivateDialogCatching(UIApplication uiapp)
        {
            uiapp.DialogBoxShowing -= UIApplication_DialogBoxShowing;
        }
    }
}
