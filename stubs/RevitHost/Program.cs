/*
 * Stand-in of the Revit host (not Autodesk's program): does what Revit does for this add-in and no
 * more. It reads the add-in's .addin manifest, loads the assembly, creates its FullClassName as an
 * IExternalApplication and calls OnStartup, opens and activates the document named on its command
 * line, runs raised external events in its idle time, and takes commands on standard input:
 * open PATH, saveas PATH, close, button NAME (runs a ribbon button's command), quit.
 *
 * Usage: mono RevitHost.exe ADDIN_MANIFEST [DOCUMENT]
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var addIn = XDocument.Load(args[0]).Descendants("AddIn").First();
            var assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), addIn.Element("Assembly").Value);
            var application = new Application();
            var controlledApplication = new UIControlledApplication(application);
            var uiApplication = new UIApplication(application);
            var externalApplication = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(addIn.Element("FullClassName").Value);
            try
            {
                Console.WriteLine("OnStartup: " + externalApplication.OnStartup(controlledApplication));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("OnStartup failed: " + e);
                return 1;
            }

            if (args.Length > 1)
            {
                uiApplication.OpenAndActivateDocument(Path.GetFullPath(args[1]));
            }

            var lines = new BlockingCollection<string>();
            Task.Run(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    lines.Add(line);
                }

                lines.CompleteAdding();
            });

            for (var running = true; running && !lines.IsCompleted;)
            {
                ExternalEvent.RunQueued(uiApplication);
                if (!lines.TryTake(out var line, 100) || line.Trim().Length == 0)
                {
                    continue;
                }

                var command = line.Trim().Split(new[] { ' ' }, 2);
                var argument = command.Length > 1 ? command[1] : null;
                var document = uiApplication.ActiveUIDocument?.Document;
                switch (command[0])
                {
                    case "open":
                        uiApplication.OpenAndActivateDocument(Path.GetFullPath(argument));
                        break;
                    case "saveas":
                        document?.SaveAs(Path.GetFullPath(argument));
                        break;
                    case "close":
                        document?.Close(false);
                        break;
                    case "button":
                        var button = controlledApplication.GetRibbonPanels(Tab.AddIns).SelectMany(p => p.Items).OfType<PushButtonData>().FirstOrDefault(b => b.Name == argument || b.Text == argument);
                        var message = "";
                        var result = button == null ? Result.Failed
                            : ((IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName)).Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
                        Console.WriteLine($"{argument}: {result} {message}");
                        break;
                    case "quit":
                        running = false;
                        break;
                    default:
                        Console.WriteLine("Commands: open PATH, saveas PATH, close, button NAME, quit");
                        break;
                }
            }

            Console.WriteLine("OnShutdown: " + externalApplication.OnShutdown(controlledApplication));
            return 0;
        }
    }
}
