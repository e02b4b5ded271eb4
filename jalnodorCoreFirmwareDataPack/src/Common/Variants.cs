using System.Collections.Immutable;

namespace jalnodor.Core.FirmwareDataPack.Common;

public record VariantsFile<TValue>(ImmutableList<Variant<TValue>> Variants);

/// <summary>
/// Defaults hold a value for every characteristic; VisibilityOverrides only those the variant
/// sets an access level for.
/// </summary>
public record Variant<TValue>(
    VariantName Name,
    ImmutableDictionary<CharacteristicName, TValue> Defaults,
    ImmutableDictionary<CharacteristicName, CharacteristicVisibility> VisibilityOverrides);

/// <summary>
/// The licence ids of one variant, kept with the stored pack so listings need not parse it.
/// </summary>
public record VariantInfo(string Name, long ManufacturerId, long SeriesId, long TeamId);

/// <summary>
/// VariantCount is the number of distinct combinations of the classifier characteristics'
/// defaults across the variants, or 0 when no characteristic is a classifier.
/// </summary>
public class VariantIdentifier<TValue, TDefinition>(
    IImmutableDictionary<CharacteristicName, TDefinition> characteristics,
    VariantsFile<TValue> variantsFile)
    where TDefinition : CharacteristicDefinitionBase
{
    public int VariantCount { get; } = CountVariants(
        characteristics.Values.Where(c => c.IsVariantClassifier).Select(c => c.Name).ToList(),
        variantsFile.Variants);

    private static int CountVariants(List<CharacteristicName> classifiers, ImmutableList<Variant<TValue>> variants) =>
        classifiers.Count == 0
            ? 0
            : variants.Where((variant, i) => !variants.Take(i).Any(earlier =>
                classifiers.All(c => Equals(earlier.Defaults[c], variant.Defaults[c])))).Count();
}
