/*
 * A Revit command that starts the program named by the TALTATOR_DESKTOP_APP environment variable.
 * A missing variable or a failed start goes back through Revit's message and a Failed result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalCommands;

[Transaction(TransactionMode.Manual)]
public class OpenDesktopAppCommand : IExternalCommand
{
    private const string DesktopAppVariable = "TALTATOR_DESKTOP_APP";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var desktopApp = Environment.GetEnvironmentVariable(DesktopAppVariable);
        if (string.IsNullOrEmpty(desktopApp))
        {
            message = $"The environment variable {DesktopAppVariable} does not name the desktop app.";
            return Result.Failed;
        }

        try
        {
            // With UseShellExecute false the value is run directly as an executable, so it must
            // name a program file, not a document or URL.
            Process.Start(new ProcessStartInfo(desktopApp) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return Result.Failed;
        }

        return Result.Succeeded;
    }
}
