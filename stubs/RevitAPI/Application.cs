/*
 * Stand-in of the Revit API (not Autodesk's code): the host application. It holds the open
 * documents and the active one, so every UIApplication made over it sees the same active document,
 * and it raises the document and view events (DocumentClosed and DocumentSavedAs with itself as
 * the sender).
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// Only two values here; Revit's LanguageType also lists the other interface languages.
    /// </summary>
    public enum LanguageType
    {
        Unknown,
        English_USA,
    }

    public class Application
    {
        internal readonly List<Document> documents = new List<Document>();

        // The documents activated in the user interface, the active one last.
        internal readonly List<Document> activated = new List<Document>();

        /// <summary>
        /// Settable, with a fixed default, in this stub; in Revit it is read-only and reports the
        /// running version.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";

        public string VersionBuild { get; set; } = "24.0.0.0";

        public LanguageType Language { get; set; } = LanguageType.English_USA;

        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>
        /// Internal here and raised only by this stub's Close; Revit's Application exposes
        /// DocumentClosed publicly.
        /// </summary>
        internal event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        internal event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;

        internal event EventHandler<ViewActivatedEventArgs> ViewActivated;

        internal event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

        internal Document ActiveDocument => activated.LastOrDefault();

        public Document OpenDocumentFile(string filePath) => Open(Document.Read(this, filePath));

        public Document NewProjectDocument(UnitSystem unitSystem) => Open(Document.NewProject(this, unitSystem));

        Document Open(Document document)
        {
            documents.Add(document);
            return document;
        }

        internal void Activate(UIApplication sender, Document document)
        {
            activated.Remove(document);
            activated.Add(document);
            ViewActivated?.Invoke(sender, new ViewActivatedEventArgs());
        }

        internal void Close(Document document)
        {
            documents.Remove(document);
            activated.Remove(document);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }

        internal void RaiseSavedAs() => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs());
    }

    public class ControlledApplication
    {
        readonly Application application;

        internal ControlledApplication(Application application)
        {
            this.application = application;
        }

        public string VersionNumber => application.VersionNumber;

        public string VersionBuild => application.VersionBuild;

        public LanguageType Language => application.Language;

        public event EventHandler<DocumentClosedEventArgs> DocumentClosed
        {
            add => application.DocumentClosed += value;
            remove => application.DocumentClosed -= value;
        }

        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs
        {
            add => application.DocumentSavedAs += value;
            remove => application.DocumentSavedAs -= value;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus
    {
        Failed = -1,
        Succeeded,
        Cancelled,
    }

    public class RevitAPIEventArgs : EventArgs
    {
        public RevitAPIEventStatus Status { get; } = RevitAPIEventStatus.Succeeded;
    }

    public class DocumentClosedEventArgs : RevitAPIEventArgs
    {
    }

    public class DocumentSavedAsEventArgs : RevitAPIEventArgs
    {
    }

    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        readonly FailuresAccessor failuresAccessor;

        public FailuresProcessingEventArgs(FailuresAccessor failuresAccessor)
        {
            this.failuresAccessor = failuresAccessor;
        }

        public FailuresAccessor GetFailuresAccessor() => failuresAccessor;
    }
}

namespace Autodesk.Revit.DB
{
    // The failures a transaction meets, as the host hands them to FailuresProcessing.
    public class FailuresAccessor
    {
        readonly Document document;
        readonly List<FailureMessageAccessor> messages;

        public FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
        {
            this.document = document;
            this.messages = messages.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();

        /// <summary>
        /// Removes any message with no severity check; in Revit only a warning may be deleted this
        /// way.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);

        /// <summary>
        /// Removes only the listed ids, unlike Revit, which also deletes elements that depend on
        /// them.
        /// </summary>
        public void DeleteElements(IList<ElementId> idsToDelete)
        {
            foreach (var id in idsToDelete)
            {
                if (!document.elements.Remove(id.Value))
                {
                    throw new ArgumentException("Element " + id + " is not in the document.");
                }
            }
        }
    }

    public class FailureMessageAccessor
    {
        readonly ICollection<ElementId> additionalElementIds;

        public FailureMessageAccessor(ICollection<ElementId> additionalElementIds)
        {
            this.additionalElementIds = additionalElementIds;
        }

        public ICollection<ElementId> GetAdditionalElementIds() => additionalElementIds;
    }
}
