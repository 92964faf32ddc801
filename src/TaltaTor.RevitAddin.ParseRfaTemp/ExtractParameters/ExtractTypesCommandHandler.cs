/*
 * Turns each type of a family into a DTO holding the type's name and its parameters, grouped by
 * parameter group label. The result is lazy: types are read, and cancellation is checked, only
 * while the caller enumerates, so the document must stay open until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using TaltaTor.RevitAddin.ParseRfaTemp.Dtos;

namespace TaltaTor.RevitAddin.ParseRfaTemp.ExtractParameters
{
    public class ExtractTypesCommandHandler
    {
        public IEnumerable<RevitTypeDto> Handle(Document document, Family family, CancellationToken cancellationToken)
        {
            var elementIds = family.GetFamilySymbolIds();
            // Ids that do not resolve to a FamilySymbol give null and are filtered out below.
            return elementIds.Select(symbolId =>
            {
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException("Cancellation was requested.");

                if (document.GetElement(symbolId) is FamilySymbol familySymbol)
                    return new RevitTypeDto
                    {
                        Name = familySymbol.Name,
                        Groups = GetParameters(familySymbol.GetOrderedParameters(), document).ToList()
                    };

                return null;
            }).Where(x => x != null);
        }

        private IList<RevitParameterGroupDto> GetParameters(IList<Parameter> parameters, Document document)
        {
            List<RevitParameterDto> revitParameters = new List<RevitParameterDto>();
            foreach (Parameter parameter in parameters)
            {
                // Maps Revit's StorageType to the DTO enum by member name, so both enums need
                // identically named members or Enum.Parse throws ArgumentException.
                ParameterStorageType storageType = (ParameterStorageType)Enum.Parse(typeof(ParameterStorageType), parameter.StorageType.ToString());

                var groupTypeId = parameter.Definition.GetGroupTypeId();
                // Only shared parameters carry a GUID; all others get Guid.Empty.
                var revitParameterDto = new RevitParameterDto
                {
                    Name = parameter.Definition.Name,
                    BuiltInParameterGroupName = LabelUtils.GetLabelForGroup(groupTypeId),
                    ParameterStorageType = storageType,
                    UniqueIdentifier = parameter.IsShared ? parameter.GUID : Guid.Empty,
                    Value = ParameterService.GetParameterValue(storageType, parameter, document)
                };

                revitParameters.Add(revitParameterDto);
            }

            // Groups keep the order in which their first parameter appeared in
            // GetOrderedParameters, and parameters keep their order within each group.
            return revitParameters.GroupBy(x => x.BuiltInParameterGroupName).Select(x =>
            {
                return new RevitParameterGroupDto { Name = x.Key, Parameters = x.ToList() };
            }).ToList();
        }
    }
}
