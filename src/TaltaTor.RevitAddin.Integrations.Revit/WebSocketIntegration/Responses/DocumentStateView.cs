/*
 * A view's id and name, serialized under the JSON keys id and name. Equality and hashing use both
 * fields, so two instances with the same id and name compare equal.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Text.Json.Serialization;

public class DocumentStateView : IEquatable<DocumentStateView>
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    public bool Equals(DocumentStateView other)
    {
        return other != null && Id == other.Id && Name == other.Name;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as DocumentStateView);
    }

    public override int GetHashCode()
    {
        return (Id, Name).GetHashCode();
    }
}
