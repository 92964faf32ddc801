/*
 * Loads a family file, or selected types from it, into a document inside a Revit transaction and
 * returns one FamilySymbol for the caller to place. A load that reports false is treated as the
 * family or type already being in the document, and the existing element is looked up by name
 * instead. The lookup uses the file name without extension as the family name. Load exceptions and
 * lookup misses are raised as ProcessExternalEventException with FailedLoadFamily.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Enums;
using TaltaTor.RevitAddin.Integrations.Revit.Models.Exceptions;
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Requests.LoadFamilies;

namespace TaltaTor.RevitAddin.Integrations.Revit.RevitIntegration.ExternalEvents.LoadFamily;

internal static class LoadFamilyService
{
    internal static FamilySymbol LoadFamily(LoadFamilyCommand command, Document doc)
    {
        using (var transaction = new Transaction(doc))
        {
            Family? loadedFamily = null;
            // The document change needs a started transaction; it is committed only when something
            // new was loaded.
            transaction.Start("Load Family");

            bool loadResult = false;
            Family? family = null;

            try
            {
                loadResult = doc.LoadFamily(command.FilePath, out family);
            }
            catch (Exception ex)
            {
                // Wrapping the API exception makes the event handler report FailedLoadFamily
                // instead of the generic Failed.
                throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily, ex);
            }

            if (loadResult)
            {
                var commitResult = transaction.Commit();
                // Any status other than Committed leaves loadedFamily null, so the check below
                // throws.
                if (TransactionStatus.Committed == commitResult)
                    loadedFamily = family;
            }
            else
            {
                // family already in the document
                loadedFamily = GetFamilyByName(Path.GetFileNameWithoutExtension(command.FilePath), doc);
            }

            if (loadedFamily is null)
                throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily, new Exception("GetFamilyByName returned null for FilePath: " + command.FilePath));

            // Takes the last id of the family's symbol set; a family with no symbols makes Last
            // throw, which the handler reports as a generic failure.
            var symbolId = loadedFamily.GetFamilySymbolIds().Last();

            var familySymbol = doc.GetElement(symbolId) as FamilySymbol;
            if (familySymbol is null)
                throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily);

            return familySymbol;
        }
    }

    /// <summary>
    /// Loads each requested type in Types order, falling back to an existing symbol when the load
    /// returns false. The last symbol in Types order is returned. For example, with Types ["A","B"]
    /// where A exists and B loads, the commit happens and B's symbol is returned. Precondition:
    /// Types is non-null, which the handler checks.
    /// </summary>
    internal static FamilySymbol LoadFamilySymbols(LoadFamilyCommand command, Document doc)
    {
        var familySymbols = new List<FamilySymbol>();
        bool loaded = false;

        using (var transaction = new Transaction(doc))
        {
            transaction.Start("Load Family Symbols");

            foreach (var type in command.Types!)
            {
                var loadResult = false;
                FamilySymbol? familySymbol = null;

                try
                {
                    loadResult = doc.LoadFamilySymbol(command.FilePath, type, out familySymbol);
                }
                catch (Exception ex)
                {
                    // A throw here abandons the whole batch; earlier loads in this transaction are
                    // never committed.
                    throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily, ex);
                }

                if (loadResult)
                {
                    loaded = true;
                    familySymbols.Add(familySymbol);
                    continue;
                }

                // family symbol already in the document
                var symbol = GetFamilySymbolByName(type, Path.GetFileNameWithoutExtension(command.FilePath), doc) ?? throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily, new Exception("GetFamilySymbolByName returned null for type: " + type));

                familySymbols.Add(symbol);
            }

            // When every type was already present, nothing changed, so no commit is attempted.
            if (loaded)
            {
                var commitResult = transaction.Commit();
                if (commitResult != TransactionStatus.Committed)
                    throw new ProcessExternalEventException(ProcessExternalEventError.FailedLoadFamily);
            }
            
            return familySymbols.Last();
        }
    }

    internal static void PlaceFamilySymbol(FamilySymbol familySymbol, UIDocument uidoc)
    {
        // A null UI document is skipped silently.
        uidoc?.PostRequestForElementTypePlacement(familySymbol);
    }


    private static Family GetFamilyByName(string familyName, Document doc)
    {
        var collector = new FilteredElementCollector(doc);
        collector.OfClass(typeof(Family));

        return collector.FirstOrDefault(e => e.Name.Equals(familyName)) as Family;
    }

    private static FamilySymbol GetFamilySymbolByName(string familySymbolName, string familyName, Document doc)
    {
        var collector = new FilteredElementCollector(doc);
        collector.OfClass(typeof(FamilySymbol));
        // Both the type name and its family name must match, so a type with the same name in
        // another family is not picked.
        return collector.FirstOrDefault(e => e.Name.Equals(familySymbolName) && ((FamilySymbol)e).FamilyName.Equals(familyName)) as FamilySymbol;
    }
}
