/*
 * Stand-in of the Revit API (not Autodesk's code): the user interface side of the host. External
 * events are queued by Raise and run later by ExternalEvent.RunQueued, which stands for the host's
 * idle time; the ribbon keeps its panels and push-button data, so the host can run a button's
 * command by its class name.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded,
        Cancelled,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied,
        TimedOut,
    }

    public class ExternalEvent
    {
        static readonly List<ExternalEvent> queue = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (queue)
            {
                if (queue.Contains(this))
                {
                    return ExternalEventRequest.Pending;
                }

                queue.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        // The host's idle time: runs the raised events' handlers in order on the caller's thread.
        public static int RunQueued(UIApplication application)
        {
            for (int count = 0; ; count++)
            {
                ExternalEvent next;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        return count;
                    }

                    next = queue[0];
                    queue.RemoveAt(0);
                }

                next.handler.Execute(application);
            }
        }
    }

    public class UIControlledApplication
    {
        readonly Application application;
        readonly List<RibbonPanel> panels = new List<RibbonPanel>();

        public UIControlledApplication(Application application)
        {
            this.application = application;
            ControlledApplication = new ControlledApplication(application);
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<ViewActivatedEventArgs> ViewActivated
        {
            add => application.ViewActivated += value;
            remove => application.ViewActivated -= value;
        }

        /// <summary>
        /// The tab is ignored and every panel made through this object is returned, whereas Revit
        /// gives only the panels on the named tab.
        /// </summary>
        public List<RibbonPanel> GetRibbonPanels(Tab tab) => panels.ToList();

        /// <summary>
        /// The tab is ignored here; Revit places the panel on the given tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(Tab tab, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public class UIApplication
    {
        public UIApplication(Application application)
        {
            Application = application;
        }

        public Application Application { get; }

        public UIDocument ActiveUIDocument => Application.ActiveDocument is Document document
            ? document.uiDocument ??= new UIDocument(document)
            : null;

        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => Application.DialogBoxShowing += value;
            remove => Application.DialogBoxShowing -= value;
        }

        // Opens the document, or takes it where it is open already, and makes it the active one.
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var document = Application.documents.FirstOrDefault(d => d.PathName == fileName) ?? Application.OpenDocumentFile(fileName);
            Application.Activate(this, document);
            return ActiveUIDocument;
        }
    }

    public class UIDocument
    {
        internal UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }

        // The types the user was asked to place, the latest last.
        public IList<ElementType> PlacementRequests { get; } = new List<ElementType>();

        /// <summary>
        /// Only records the type, whereas Revit queues a placement of it for the user once the API
        /// call returns.
        /// </summary>
        public void PostRequestForElementTypePlacement(ElementType elementType) => PlacementRequests.Add(elementType);
    }

    public enum Tab
    {
        AddIns,
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IList<RibbonItemData> Items { get; } = new List<RibbonItemData>();

        /// <summary>
        /// Always returns an empty RibbonItem, whereas Revit returns the created control, such as a
        /// PushButton for PushButtonData.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            Items.Add(itemData);
            return new RibbonItem();
        }
    }

    public class RibbonItem
    {
    }

    public class RibbonItemData
    {
        internal RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }

        public string Text { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public System.Windows.Media.ImageSource LargeImage { get; set; }

        public System.Windows.Media.ImageSource Image { get; set; }

        public ContextualHelp ContextualHelp { get; private set; }

        public void SetContextualHelp(ContextualHelp contextualHelp) => ContextualHelp = contextualHelp;
    }

    public enum ContextualHelpType
    {
        Url,
    }

    public class ContextualHelp
    {
        /// <summary>
        /// The help type is dropped, whereas Revit's ContextualHelp keeps it.
        /// </summary>
        public ContextualHelp(ContextualHelpType httpType, string helpPath)
        {
            HelpPath = helpPath;
        }

        public string HelpPath { get; }
    }

    public enum TaskDialogResult
    {
        None,
        Ok,
        Cancel,
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : RevitAPIEventArgs
    {
    }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId)
        {
            DialogId = dialogId;
        }

        public string DialogId { get; }

        // The result an add-in chose for the dialog; null lets the user answer it.
        public int? OverriddenResult { get; private set; }

        public bool OverrideResult(int resultCode)
        {
            OverriddenResult = resultCode;
            return true;
        }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId)
            : base(dialogId)
        {
        }
    }
}
