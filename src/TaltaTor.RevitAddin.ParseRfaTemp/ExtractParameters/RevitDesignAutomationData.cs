/*
 * Carries the Revit application, the opened document and its file path to the command handler,
 * which reads the document and rereads the file header from the path.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters
{
    public class RevitDesignAutomationData
    {
        public RevitDesignAutomationData(Application revitApp, Document revitDoc, string filePath)
        {
            RevitApp = revitApp;
            RevitDoc = revitDoc;
            FilePath = filePath;
        }

        public Application RevitApp { get; set; }
        public Document RevitDoc { get; set; }
        public string FilePath { get; set; }
    }
}
