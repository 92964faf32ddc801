/*
 * Maps parsed family-file DTOs into response models. A file becomes a FamilyInfo and each of its
 * types becomes a FamilyTypeInfo. File-level and type-level parameter groups pass through the same
 * group and parameter mappers, so every parameter value ends up as a string or null.
 */
using TaltaTor.RevitAddin.Integrations.Revit.WebSocketIntegration.Responses;
using TaltaTor.RevitAddin.ParseRfaTemp.Dtos;
using RevitFileDto = TaltaTor.RevitAddin.ParseRfaTemp.Dtos.RevitFileDto;
using RevitParameterDto = TaltaTor.RevitAddin.ParseRfaTemp.Dtos.RevitParameterDto;
using RevitParameterGroupDto = TaltaTor.RevitAddin.ParseRfaTemp.Dtos.RevitParameterGroupDto;
using RevitTypeDto = TaltaTor.RevitAddin.ParseRfaTemp.Dtos.RevitTypeDto;

namespace TaltaTor.RevitAddin.Integrations.Revit.Utils;

public static class ParseRfaMapper
{
    /// <summary>
    /// Category is taken from Category.Name, and previewFilepath is copied as given. A null
    /// imagePath yields an empty image list; any other value yields a single ExportedView pointing
    /// at that path.
    /// </summary>
    public static FamilyInfo ToFamilyInfo(string? imagePath, string previewFilepath, RevitFileDto revitFileDto)
    {
        return new FamilyInfo()
        {
            Category = revitFileDto.Category.Name,
            Types = revitFileDto.Types.Select(ToFamilyTypeInfo).ToList(),
            ParameterGroups = revitFileDto.Groups.Select(ToParameterGroup).ToList(),
            RevitVersion = revitFileDto.MajorRevitVersion,
            Images = imagePath is null
                ? new List<ExportedView>()
                : new List<ExportedView>
                {
                    new ExportedView { FilePath = imagePath }
                },
            PreviewFilepath = previewFilepath
        };
    }

    /// <summary>
    /// Each type keeps its own name and its own parameter groups, separate from the file-level
    /// groups.
    /// </summary>
    public static FamilyTypeInfo ToFamilyTypeInfo(RevitTypeDto revitTypeDto)
    {
        return new FamilyTypeInfo()
        {
            Name = revitTypeDto.Name,
            ParameterGroups = revitTypeDto.Groups.Select(ToParameterGroup).ToList()
        };
    }

    private static ParameterGroup ToParameterGroup(RevitParameterGroupDto revitParameterGroupDto)
    {
        return new ParameterGroup()
        {
            Name = revitParameterGroupDto.Name,
            Parameters = revitParameterGroupDto.Parameters.Select(ToParameter).ToList()
        };
    }

    /// <summary>
    /// A null value stays null; anything else becomes its ToString text. For example, a boxed
    /// integer 3 becomes "3".
    /// </summary>
    private static Parameter ToParameter(RevitParameterDto revitParameterDto)
    {
        return new Parameter()
        {
            Name = revitParameterDto.Name,
            Value = revitParameterDto.Value?.ToString()
        };
    }
}
