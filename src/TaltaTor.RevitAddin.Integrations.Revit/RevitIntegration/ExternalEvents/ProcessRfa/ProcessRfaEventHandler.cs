/*
 * Drains the queue of RFA batches in a single external event. For each file it opens the family,
 * extracts parameters, exports a PNG preview and a zipped OBJ, and sends one RfaParse message.
 * When a .txt type catalog sits beside the file, it also loads the family into a blank project to
 * extract its types. Dialog catching and warning suppression are switched on for the whole run and
 * restored in the finally block. Cancellation is looked up per job and checked between files. The
 * token is removed after each command, and also on failure.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Concurrent;
using Autodesk.Revit.ApplicationServices;
using TaltaTor.RevitAddin.Integrations.Revit.ApplicationInsights;
using TaltaTor.RevitAddin.Integrations.Revit.Utils;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.EnqueueRfas;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.ProcessRfas;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using TaltaTor.RevitAddin.ParseRfaTemp.ExportObj;
using TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters;
using System.Collections.Immutable;
using System.IO.Compression;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.ProcessRfa;

[Transaction(TransactionMode.Manual)]
public class ProcessRfaEventHandler : IExternalEventHandler
{
    /// <summary>
    /// Unlike the load-family queue, this one is emptied completely on every Execute.
    /// </summary>
    public static ConcurrentQueue<EnqueueRfaFilesCommand> Queue = new ();

    public void Execute(UIApplication uiapp)
    {
        // Stays Guid.Empty until the first command is dequeued, so failures before that are
        // tracked under an empty id.
        var correlationId = Guid.Empty;
        EnqueueRfaFilesCommand? command = null; 
        try
        {
            // Paired with DeactivateDialogCatching in finally so the suppression never outlives
            // this event.
            DialogSuppressor.ActivateDialogCatching(uiapp);
            
            WarningSwallower.Hungry(uiapp.Application);
            
            var application = uiapp.Application;
            while (Queue.TryDequeue(out command))
            {
                var cancellationToken = ProcessRfasRequestHandler.GetCancellationToken(command.JobId);
                correlationId = command.Id;

                for (int i = 0; i < command.Files.Count; i++)
                {
                    // Checked only before each file: a file already being parsed finishes, and
                    // skipped files send no message.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    ParseFile(application, command, i, cancellationToken);
                }

                // Removed after every command, including cancelled ones.
                ProcessRfasRequestHandler.RemoveCancellationToken(command.JobId, command.Id);
            }
        }
        catch (Exception e)
        {
            // ParseFile catches its own errors, so this handles failures outside it; the loop
            // stops and commands still queued wait for a later Execute.
            TelemetryService.TrackException(e, correlationId);

            if (command != null)
            {
                ProcessRfasRequestHandler.RemoveCancellationToken(command.JobId, command.Id);
            }
        }
        finally
        {
            DialogSuppressor.DeactivateDialogCatching(uiapp);
            WarningSwallower.Full(uiapp.Application);
        }
    }

    public string GetName()
    {
        return "Process rfa";
    }

    private void ParseFile(
        Application app,
        EnqueueRfaFilesCommand command,
        int index,
        CancellationToken cancellationToken)
    {
        var file = command.Files[index];
        // Prefilled as a success and flipped by the catch. For example, with 3 files, index 2
        // gives CurrentCount 3, TotalCount 3 and Completed true.
        var payload = new RfaParsePayload
        {
            JobId = command.JobId,
            SpaceId = command.SpaceId,
            FileId = file.FileId,
            CurrentCount = index + 1,
            TotalCount = command.Files.Count,
            Completed = index == command.Files.Count - 1,
            Success = true,
            TypeCatalogFileId = file.TypeCatalogFileId,
        };
        
        Document? document = null;

        try
        {
            var directory = Path.GetDirectoryName(file.FilePath);
            // Outputs go to an "output" folder next to the RFA; CreateDirectory does nothing if it
            // already exists.
            var outputDirectory = Path.Combine(directory, "output");
            Directory.CreateDirectory(outputDirectory);

            var handler = new ExtractParametersCommandHandler(true);

            document = app.OpenDocumentFile(file.FilePath);
            RevitDesignAutomationData designAutomationData = new RevitDesignAutomationData(app, document, file.FilePath);

            var result = handler.Handle(designAutomationData);

            // EXPORT IMAGE
            var previewPath = ExportView(document, file.FileId, outputDirectory);

            // EXPORT 3D FOR PREVIEW
            var previewObjectPath = Export3dPreview(document, outputDirectory, file.FileId);

            payload.FamilyInfo = ParseRfaMapper.ToFamilyInfo(previewPath, previewObjectPath, result.RevitFile);

            // Closed without saving; clearing the variable keeps the finally block from closing it
            // again.
            document.Close(false);
            document = null; // INDICATE WE HAVE GRACEFULLY CLOSED THE DOCUMENT
                
            // The catalog must share the RFA's path with a .txt extension: "C:\x\Door.rfa" is
            // checked as "C:\x\Door.txt".
            if (File.Exists(ExpectedTypeCatalogPath(file.FilePath)))
            {
                // OPEN A PROJECT DOCUMENT
                document = app.NewProjectDocument(UnitSystem.Imperial);
                using (var newTransaction = new Transaction(document, "Load family"))
                {
                    newTransaction.Start();
                    if (document.LoadFamily(file.FilePath, out var family))
                    {
                        // EXTRACT TYPES
                        var extractTypesCommandHandler = new ExtractTypesCommandHandler();
                        var types = extractTypesCommandHandler.Handle(document, family, cancellationToken);
                        
                        payload.FamilyInfo.Types = types.Select(ParseRfaMapper.ToFamilyTypeInfo).ToList();
                    }
                    else
                    {
                        // Goes to the catch, so the message reports failure even though FamilyInfo
                        // was already filled.
                        throw new InvalidOperationException("Unable to Load Family");
                    }
                }

                document.Close(false);
                document = null; // INDICATE WE HAVE GRACEFULLY CLOSED THE DOCUMENT
            }
        }
        catch (Exception e)
        {
            TelemetryService.TrackException(e, command.Id);
            payload.Success = false;
            payload.Error = new ParseRfaError
            {
                ExceptionType = e.GetType().Name,
                Message = e.Message
            };
        }
        finally
        {
            // Sent in finally so every processed file produces exactly one message, success or
            // failure, before any leftover document is closed.
            WebSocketServer.SendMessage(command.Id, ResponseMessageTypeIds.RfaParse, payload);

            // Closes a document left open by an exception.
            document?.Close(false);
            document = null; // INDICATE WE HAVE GRACEFULLY CLOSED THE DOCUMENT
        }
    }

    private static string ExpectedTypeCatalogPath(string rfaPath) => Path.ChangeExtension(rfaPath, ".txt");

    /// <summary>
    /// Exports the chosen view as a PNG named after fileId and returns its path, or null when no
    /// printable view is set up. Single throws if no file, or more than one, in the folder contains
    /// fileId and ends in .png; ParseFile reports that as a failed file.
    /// </summary>
    private string ExportView(Document document, Guid fileId, string outputDirectory)
    {
        var filePath = Path.Combine(outputDirectory, fileId.ToString());
        ImageExportOptions ieo = new ImageExportOptions
        {
            HLRandWFViewsFileType = ImageFileType.PNG,
            ShadowViewsFileType = ImageFileType.PNG,
            ExportRange = ExportRange.SetOfViews,
            FilePath = filePath
        };
        
        var printableView = RevitViewUtils.SetupPrintableView(document, GetPrintableView(document));

        if (printableView == null)
        {
            return null;
        }
        
        ieo.SetViewsAndSheets(new List<ElementId>{ printableView.Id });

        document.ExportImage(ieo);
        
        return Directory.GetFiles(outputDirectory)
            .Where(f => f.Contains(fileId.ToString()) && f.EndsWith(".png")).Single();
    }

    private string Export3dPreview(Document document, string outputDirectory, Guid fileId)
    {
        // Returns "{outputDirectory}\{fileId}.zip". The OBJ exporter writes into a folder named
        // fileId, whose listed files are zipped by file name only; that folder is then deleted.
        var path = Path.Combine(outputDirectory, $"{fileId}.zip");
        var view3D = Get3dView(document);
        
        view3D = RevitViewUtils.Setup3dView(document, view3D);
        if (view3D == null)
        {
            return null;
        }
        
        var exportPath = Path.Combine(outputDirectory, fileId.ToString());
        var exporter = new ObjExporter(document, exportPath, false);
        var customExporter = new CustomExporter(document, exporter);
        // Lets the export continue past element errors instead of aborting the whole preview.
        customExporter.ShouldStopOnError = false;
        
        customExporter.Export(view3D);

        var filesToExport = exporter.ExportTo();

        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {

            foreach (var file in filesToExport)
            {
                var fullPath = Path.Combine(exportPath, file);
                if (File.Exists(fullPath))
                {
                    archive.CreateEntryFromFile(fullPath, Path.GetFileName(fullPath));
                }
                else
                {
                    // Missing files are logged and left out of the archive rather than failing the
                    // export.
                    Console.WriteLine("File not found: " + fullPath);
                }
            }
        }
        
        Directory.Delete(exportPath, true);
        return path;
    }

    private View GetPrintableView(Document document)
    {
        var views = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .OfType<View>()
            .Where(x => x.CanBePrinted);

        // Prefers a printable 3D view, otherwise any printable view, otherwise null.
        return views.OfType<View3D>().FirstOrDefault() ?? views.FirstOrDefault();
    }
    
    private View3D Get3dView(Document document)
    {
        // Get a 3D View in a printable state
        // This is needed so that the OBJ contains all geometry and via Custom Exporter Adapter
        // the correct level of detail.
        var view3D = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .OfType<View3D>()
            .FirstOrDefault(x => x.Name == "Preview");

        // Falls back in order: a view named "Preview", then "{3D}", then the first 3D view found;
        // null if the document has none.
        if (view3D == null)
        {
            view3D = new FilteredElementCollector(document)
                .WhereElementIsNotElementType()
                .OfType<View3D>()
                .FirstOrDefault(x => x.Name == "{3D}");
        }

        return view3D ?? new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .OfType<View3D>()
            .FirstOrDefault();
    }

}
