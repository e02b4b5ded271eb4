using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;
using static jalnodor.Core.FirmwareDataPack.Ecu.IEcuFirmwareDataPackRepository;

namespace jalnodor.Configs.Ecu;

public record EcuConfigsDto(IEnumerable<EcuConfigDto> configs)
{
    /// <summary>
    /// The values the data pack defines, readable and allowed by the licence for the variant, in
    /// the pack's order. Without includeReadOnly (a project's values) only the writable ones.
    /// Values the pack does not define or that do not fit their definition are left out.
    /// </summary>
    public static EcuConfigsDto FromEcuConfig(EcuConfig config, EcuDataPack dataPack, VariantName? variantName,
        LicenseCheck licenseCheck, bool includeReadOnly) =>
        new(config
            .Select(value => (value, definition: dataPack.CharacteristicsByName.GetValueOrDefault(value.Name)))
            .Where(x => x.definition is { CanRead: true } d && (includeReadOnly || d.CanWrite)
                && licenseCheck.AccessOfCharacteristicAllowed(dataPack.GetCharacteristicVisibilityForVariant(d, variantName)))
            .OrderBy(x => x.definition!.SortOrder)
            .Select(x => x.value.Accept(new CharacteristicValueToEcuConfigDtoConverter(x.definition!)))
            .Where(x => x.IsSuccess)
            .Select(x => x.Force())
            .ToList());

    /// <summary>
    /// The value each entry carries, by the field that is set; read-only entries (the read-only
    /// characteristics and the firmware rows a read adds) and entries without a name or value
    /// are left out.
    /// </summary>
    public static Result<EcuConfig, ErrorType> CreateEcuConfig(EcuConfigsDto? dto, LicenseCheck licenseCheck) =>
        new EcuConfig((dto?.configs ?? [])
            .Where(c => c.name is not null && c.readOnly != true)
            .Select(c => c switch
            {
                { number: { } number } => new CharacteristicValue.Number(new(c.name!), number),
                { valBlk: { } values } => new CharacteristicValue.NumberArray(new(c.name!), [.. values]),
                { enumValue: { } element } => new CharacteristicValue.Enum(new(c.name!), element),
                { enumValues: { } elements } => new CharacteristicValue.EnumArray(new(c.name!), [.. elements]),
                { ascii: { } text } => new CharacteristicValue.Text(new(c.name!), text),
                _ => (CharacteristicValue?)null
            })
            .OfType<CharacteristicValue>());
}

public static class EcuConfigsDtoExtensions
{
    public static Result<EcuConfig, ErrorType> CreateEcuConfig(this EcuConfigsDto? dto, LicenseCheck licenseCheck) =>
        EcuConfigsDto.CreateEcuConfig(dto, licenseCheck);
}
