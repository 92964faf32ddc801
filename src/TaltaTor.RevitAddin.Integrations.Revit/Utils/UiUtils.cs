/*
 * Adds the launch button to a named panel on the Add-Ins ribbon tab, reusing the panel if it
 * already exists. The button runs an external command class from this assembly and takes its icons
 * from embedded resources.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils
{
    internal static class UiUtils
    {
        private const string panelName = "Vendor Design App";

        internal static void AddRibbonButton(UIControlledApplication application)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            // SingleOrDefault throws if two panels share the name. It gives null when none exists,
            // and a new panel is then created.
            var panel = application.GetRibbonPanels(Tab.AddIns).Where(x => x.Name == panelName).SingleOrDefault();
            if (panel == null)
            {
                panel = application.CreateRibbonPanel(Tab.AddIns, panelName);
            }

            // The command is bound by its full class name and loaded from this assembly's file
            // path.
            var buttonData = new PushButtonData("LaunchTaltaTor", "Launch", currentAssembly.Location, "TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalCommands.OpenDesktopAppCommand")
            {
                LargeImage = GetResourceImage(currentAssembly, "TaltaTor.RevitAddin.Integrations.Revit.Resources.icon24.png"),
                Image = GetResourceImage(currentAssembly, "TaltaTor.RevitAddin.Integrations.Revit.Resources.icon16.png"),
            };

            buttonData.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://www.vendor.example/design-app/faq"));

            panel.AddItem(buttonData);
        }


        /// <summary>
        /// Any failure, such as a missing resource whose stream is null, yields null, so the button
        /// is still created without that icon.
        /// </summary>
        private static System.Windows.Media.ImageSource GetResourceImage(Assembly assembly, string imageName)
        {
            try
            {
                var imageStream = assembly.GetManifestResourceStream(imageName);
                return BitmapFrame.Create(imageStream);
            }
            catch
            {
                return null;
            }
        }
    }
}
