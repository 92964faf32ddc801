/*
 * Reads an open Revit family document into one RevitFileDto. The owner family's parameters become
 * display-string groups, file-level facts (header format, unit system, CAD link type names, host,
 * work-plane flag, category) are collected, and then each family type gets every family
 * parameter's value, grouped by parameter group label. Values come from ParameterService, once as
 * the raw internal value and once as a formatted metric value. Handle can change the document: a
 * current type named with a single space is renamed inside a transaction before the types are
 * read.
 */
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.ParseRfaTemp.Dtos;
using TaltaTor.RevitAddin.ParseRfaTemp.Helpers;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters
{
    public class ExtractParametersCommandHandler
    {
        /// <summary>
        /// Set once by the constructor and read only when the document has no current type, to
        /// decide whether type extraction is skipped.
        /// </summary>
        private bool _containsGeometry;

        public ExtractParametersCommandHandler(bool containsGeometry)
        {
            _containsGeometry = containsGeometry;
        }

        public ExtractParametersCommandResult Handle(RevitDesignAutomationData designAutomationData)
        {
            Console.WriteLine("Retrieving parameters");

            // Owner family parameters
            IList<Parameter> parameters = designAutomationData.RevitDoc.OwnerFamily.GetOrderedParameters();
            // Owner family parameters carry only display strings (see GetParameterValue), not the
            // internal/formatted pair used for type parameters.
            IList<RevitParameterGroupDto> paramGroups = GetParameters(parameters);


            Console.WriteLine("Retrieving family (type) parameters");

            // Family parameters
            IList<FamilyParameter> familyParameters = designAutomationData.RevitDoc.FamilyManager.GetParameters();

            // familyParameters is read once above and reused for every type in the loop below.
            ExtractParametersCommandResult result = new ExtractParametersCommandResult();
            Console.WriteLine("Looping over parameters");

            //revit file information

            var filePath = designAutomationData.FilePath;
            // The format comes from the header of the file at FilePath, not from the open
            // document, so the path must point to the saved file.
            BasicFileInfo basicFileInfo = BasicFileInfo.Extract(filePath);

            // FileContainsGeometry starts true and is cleared only on the early return below; Host
            // is null when the family has no hosting-behaviour parameter.
            RevitFileDto revitFileDto = new RevitFileDto
            {
                MajorRevitVersion = basicFileInfo.Format,
                DisplayUnitSystem = designAutomationData.RevitDoc.DisplayUnitSystem.ToString(),
                ImportedCadNames = GetImportedCadFileNames(designAutomationData.RevitDoc),
                FileContainsGeometry = true,
                Host = designAutomationData.RevitDoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_HOSTING_BEHAVIOR)?.AsValueString()
            };

            // A missing parameter gives a null int, and null == 1 is false, so absence reads as
            // not work-plane based.
            revitFileDto.WorkplaneBased = designAutomationData.RevitDoc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_WORK_PLANE_BASED)?.AsInteger() == 1;

            // Category stays null when the family has no category; otherwise its id is stored as a
            // long.
            revitFileDto.Category = designAutomationData.RevitDoc.OwnerFamily.FamilyCategory != null ? new IdName<long>
            {
                Id = ElementIdHelpers.GetValue(designAutomationData.RevitDoc.OwnerFamily.FamilyCategoryId),
                Name = designAutomationData.RevitDoc.OwnerFamily.FamilyCategory.Name
            } : null;

            revitFileDto.Groups = paramGroups;
            result.RevitFile = revitFileDto;

            // With no current type and containsGeometry false, the result holds only file-level
            // data and no types; with containsGeometry true the loop still runs.
            if (designAutomationData.RevitDoc.FamilyManager.CurrentType == null)
            {
                if (!_containsGeometry)
                {
                    revitFileDto.FileContainsGeometry = false;
                    return result;
                }
            }
            else
            {
                // The rename must precede the loop: otherwise the current type, named with a
                // single space, would be skipped by the check below instead of appearing as
                // "Type". Renaming requires an open transaction.
                if (designAutomationData.RevitDoc.FamilyManager.CurrentType.Name == " ")
                {
                    using Transaction transaction = new Transaction(designAutomationData.RevitDoc, "Name type");
                    transaction.Start();
                    designAutomationData.RevitDoc.FamilyManager.RenameCurrentType("Type");
                    transaction.Commit();
                }
            }


            foreach (FamilyType type in designAutomationData.RevitDoc.FamilyManager.Types)
            {
                // Any other type still named with a single space is left out of the result.
                if (type.Name == " ")
                {
                    continue;
                }

                var typeDto = new RevitTypeDto()
                {
                    Name = type.Name
                };

                // The DTO is added before its groups exist; Groups is assigned at the end of this
                // iteration on the same object.
                result.RevitFile.Types.Add(typeDto);

                List<RevitParameterDto> dtos = new List<RevitParameterDto>();
                foreach (FamilyParameter parameter in familyParameters)
                {
                    var groupTypeId = parameter.Definition.GetGroupTypeId();

                    var paramDto = new RevitParameterDto
                    {
                        Name = parameter.Definition.Name,
                        UniqueIdentifier = parameter.IsShared ? parameter.GUID : Guid.Empty,

                        BuiltInParameterGroupName = LabelUtils.GetLabelForGroup(groupTypeId),
                        ParameterStorageType = (ParameterStorageType)Enum.Parse(typeof(ParameterStorageType), parameter.StorageType.ToString()),
                        IsDeterminedByFormula = parameter.IsDeterminedByFormula,
                        CanAssignFormula = parameter.CanAssignFormula,
                        Formula = parameter.Formula,
                        IsInstance = parameter.IsInstance,
                        IsReadOnly = parameter.IsReadOnly,
                        IsReporting = parameter.IsReporting,
                        UserModifiable = parameter.UserModifiable
                    };

                    var familyParameterDataType = parameter.Definition.GetDataType();

                    var unitTableName = ParameterService.GetUnitTableName(familyParameterDataType);

                    paramDto.UnitTypeName = unitTableName;
                    // When the spec is not in ParameterService's table, the raw spec type id is
                    // used as the unit type name instead.
                    if (string.IsNullOrEmpty(unitTableName))
                    {
                        paramDto.UnitTypeName = familyParameterDataType.TypeId;
                    }

                    paramDto.SpecTypeId = ParameterService.GetSpecTypeId(parameter);
                    paramDto.UnitTypeId = ParameterService.GetUnitTypeId(parameter);
                    // The first call returns the internal value and the second the
                    // metric-formatted one; they differ only for Double storage, e.g. a number
                    // versus a formatted string.
                    paramDto.RevitInternalValue = ParameterService.GetFamilyParameterValue(paramDto.ParameterStorageType, type, parameter, true, designAutomationData.RevitDoc);
                    paramDto.Value = ParameterService.GetFamilyParameterValue(paramDto.ParameterStorageType, type, parameter, false, designAutomationData.RevitDoc);

                    dtos.Add(paramDto);
                }

                // GroupBy keeps groups in the order their first parameter appears and parameters
                // in their original order within each group.
                typeDto.Groups = dtos.GroupBy(x => x.BuiltInParameterGroupName).Select(x =>
                {
                    return new RevitParameterGroupDto { Name = x.Key, Parameters = x.ToList() };
                }).ToList();
            }

            return result;
        }

        private IList<RevitParameterGroupDto> GetParameters(IList<Parameter> parameters)
        {
            List<RevitParameterDto> dtos = new List<RevitParameterDto>();
            foreach (Parameter parameter in parameters)
            {
                ParameterStorageType storageType = (ParameterStorageType)Enum.Parse(typeof(ParameterStorageType), parameter.StorageType.ToString());

                var groupTypeId = parameter.Definition.GetGroupTypeId();
                var dto = new RevitParameterDto
                {
                    Name = parameter.Definition.Name,
                    BuiltInParameterGroupName = LabelUtils.GetLabelForGroup(groupTypeId),
                    ParameterStorageType = storageType,
                    UniqueIdentifier = parameter.IsShared ? parameter.GUID : Guid.Empty,
                    Value = GetParameterValue(parameter, storageType)
                };

                dtos.Add(dto);
            }

            return dtos.GroupBy(x => x.BuiltInParameterGroupName).Select(x =>
            {
                return new RevitParameterGroupDto { Name = x.Key, Parameters = x.ToList() };
            }).ToList();
        }

        /// <summary>
        /// storageType is not used; the value is always the parameter's display string.
        /// </summary>
        private object GetParameterValue(Parameter parameter, ParameterStorageType storageType)
        {
            return parameter.AsValueString();
        }

        /// <summary>
        /// Collects element types in the document that are CAD link types and returns their names,
        /// duplicates included.
        /// </summary>
        internal List<string> GetImportedCadFileNames(Document document)
        {
            return new FilteredElementCollector(document).WhereElementIsElementType()
                .OfType<CADLinkType>()
                .Select(x => x.Name)
                .ToList();
        }
    }

    /// <summary>
    /// Wrapper returned by Handle; RevitFile is set before any early return.
    /// </summary>
    public class ExtractParametersCommandResult
    {
        public RevitFileDto RevitFile { get; set; }
    }
}
