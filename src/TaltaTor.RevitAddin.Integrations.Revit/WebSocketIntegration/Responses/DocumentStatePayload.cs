namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

public class DocumentStatePayload : IEquatable<DocumentStatePayload>
{
    [JsonPropertyName("active_document")]
    public string ActiveDocument { get; set; }

    [JsonPropertyName("views")]
    public IEnumerable<DocumentStateView> Views { get; set; }

    public bool Equals(DocumentStatePayload other)
    {
        // Check if input is null
        if (other == null)
        {
            return false;
        }

        // Check if ActiveDocument is equal
        if (ActiveDocument != other.ActiveDocument)
        {
            return false;
        }

        // Check if Views are both not null and have the same count
        if (Views == null || other.Views == null || Views.Count() != other.Views.Count())
        {
            return false;
        }

        // Check if Views contain the same items, regardless of order
        HashSet<DocumentStateView> currentViews = new HashSet<DocumentStateView>(Views);

        return currentViews.SetEquals(other.Views);
    }
}
