/*
 * Declares the storage contract for ECU firmware data packs: looking a pack up by version, adding
 * one from profile text plus an S-record file and four A2L files, and reading the latest pack or
 * per-version summaries. A returned pack pairs the parsed profile and variants file with delegates
 * that yield each binary file's bytes when invoked, and it reads its version and characteristics
 * straight from the profile.
 */
namespace jalnodor.Core.FirmwareDataPack.Ecu;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;

public interface IEcuFirmwareDataPackRepository
{
    /// <summary>
    /// The nullable return lets a caller detect a version that has no stored pack.
    /// </summary>
    EcuDataPack? TryGetEcuDataPackByVersion(Version version);

    ValidationResult<Unit, ValidationError> AddEcuDataPack(
        string ecuProfileContent,
        byte[] sRecFile,
        byte[] a2lFl,
        byte[] a2lFr,
        byte[] a2lRl,
        byte[] a2lRr);

    EcuDataPack GetLatestEcuDataPack();

    EcuDataPackInfo GetLatestEcuDataPackInfo();

    IEnumerable<EcuDataPackInfo> GetEcuDataPackInfos();

    public record EcuDataPack(
        EcuProfile EcuProfile,
        VariantsFile<CharacteristicValue> VariantsFile,
        Func<byte[]> SRecRetriever,
        Func<byte[]> A2LRetrieverFL,
        Func<byte[]> A2LRetrieverFR,
        Func<byte[]> A2LRetrieverRL,
        Func<byte[]> A2LRetrieverRR)
    {
        public Version Version => this.EcuProfile.Version;

        public IImmutableList<CharacteristicDefinition> Characteristics => this.EcuProfile.Characteristics;

        public IImmutableDictionary<CharacteristicName, CharacteristicDefinition> CharacteristicsByName => this.EcuProfile.CharacteristicsByName;

        public CharacteristicVisibility GetCharacteristicVisibilityForVariant(CharacteristicDefinition characteristic,
            VariantName? variantName)
        {
            // Without a variant name, or when no variant carries that name, the characteristic's
            // default visibility applies.
            if (variantName is null)
            {
                return characteristic.DefaultVisibility;
            }

            var variant = this.VariantsFile.Variants.FirstOrDefault(x => x.Name == variantName);
            if (variant is null)
            {
                return characteristic.DefaultVisibility;
            }

            // A matching variant replaces visibility only for characteristics listed in its
            // overrides, and all others keep the default.
            return variant.VisibilityOverrides.TryGetValue(characteristic.Name, out var visibility)
                ? visibility
                : characteristic.DefaultVisibility;
        }
    }

    public record EcuDataPackInfo(Version Version, IEnumerable<VariantInfo> VariantInfos);
}
