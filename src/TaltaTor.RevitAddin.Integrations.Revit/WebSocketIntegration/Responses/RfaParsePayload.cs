/*
 * JSON shapes for one Rfa parse result within a job: ids, progress counts, completed and success
 * flags, a FamilyInfo tree of types, parameter groups, name/value parameters and image paths, and
 * an error holding an exception type and message.
 */
namespace TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public class RfaParsePayload
{
    [JsonPropertyName("job_id")]
    public Guid JobId { get; set; }

    [JsonPropertyName("space_id")]
    public Guid SpaceId { get; set; }

    [JsonPropertyName("file_id")]
    public Guid FileId { get; set; }

    /// <summary>
    /// Nullable, so it is written as null when no type catalog is set.
    /// </summary>
    [JsonPropertyName("type_catalog_file_id")]
    public Guid? TypeCatalogFileId { get; set; }

    [JsonPropertyName("completed")]
    public bool Completed { get; set; }

    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("current_count")]
    public int CurrentCount { get; set; }

    [JsonPropertyName("total_count")]
    public int TotalCount { get; set; }

    [JsonPropertyName("family_info")]
    public FamilyInfo FamilyInfo { get; set; }

    [JsonPropertyName("error")]
    public ParseRfaError Error { get; set; }
}

public class FamilyInfo
{
    [JsonPropertyName("category")]
    public string Category { get; set; }

    [JsonPropertyName("revit_version")]
    public string RevitVersion { get; set; }

    [JsonPropertyName("preview_filepath")]
    public string PreviewFilepath { get; set; }

    [JsonPropertyName("images")]
    public IList<ExportedView> Images { get; set; }

    [JsonPropertyName("types")]
    public IList<FamilyTypeInfo> Types { get; set; }

    /// <summary>
    /// Starts as an empty list, so parameter_groups serializes as [] when nothing is added; Images
    /// and Types have no initializer and stay null unless assigned.
    /// </summary>
    [JsonPropertyName("parameter_groups")]
    public IList<ParameterGroup> ParameterGroups { get; set; } = new List<ParameterGroup>();
}

public class ParseRfaError
{
    [JsonPropertyName("exception_type")]
    public string ExceptionType { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }
}

public class FamilyTypeInfo
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("parameter_groups")]
    public IList<ParameterGroup> ParameterGroups { get; set; } = new List<ParameterGroup>();
}

public class ParameterGroup
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("parameters")]
    public IList<Parameter> Parameters { get; set; } = new List<Parameter>();
}

public class Parameter
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; }
}

public class ExportedView
{
    [JsonPropertyName("file_path")]
    public string FilePath { get; set; }
}
