/*
 * Checks a raw characteristic JSON object field by field and builds a CommonProperties from it.
 * Each private check first requires its property through RequireCharacteristicProperty. It then
 * uses Bind either to reject blank text or to map the access string to a visibility, and wraps
 * good values in their typed records. ValidateCommonProperties is the entry point for derived
 * validators: it feeds those checks into a curried constructor and also requires readable and
 * writeable to be present. The sort order is not read from the JSON; it comes from the
 * constructor.
 */
using System;
using System.Linq.Expressions;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities.Validation;

namespace jalnodor.Core.FirmwareDataPack.Common;

public class CharacteristicValidatorBase<TCharacteristic> where TCharacteristic : CommonCharacteristicDefinitionJson
{
    protected CharacteristicValidatorBase(TCharacteristic json, int sortOrder)
    {
        Json = json;
        SortOrder = sortOrder;
    }

    /// <summary>
    /// Set once by the constructor and read by every check, so one instance validates one JSON
    /// object.
    /// </summary>
    private readonly TCharacteristic Json;
    private readonly int SortOrder;

    /// <summary>
    /// Passes a fixed message template to ValidationHelpers.RequireProperty, leaving the '{0}'
    /// placeholder for that helper to fill. The expression selects which property is checked.
    /// </summary>
    protected ValidationResult<T, ValidationError> RequireCharacteristicProperty<T>(
        Expression<Func<TCharacteristic, T>> expression) =>
        ValidationHelpers.RequireProperty(Json, expression, "Property '{0}' is required");

    private ValidationResult<CharacteristicVisibility, ValidationError> ValidateCharacteristicVisibility() =>
        RequireCharacteristicProperty(x => x.access)
            .Bind(ValidateCharacteristicVisibilityString);

    /// <summary>
    /// Public and static so callers can check an access string without a JSON object. Matching uses
    /// the lower-cased text, so 'CORE_PLUS' and 'core-plus' both give CorePlus, and 'GOD' gives
    /// Hidden. An empty string gets a required-property error. Whitespace or any other text falls
    /// to the last arm, whose error lists the accepted names.
    /// </summary>
    public static ValidationResult<CharacteristicVisibility, ValidationError> ValidateCharacteristicVisibilityString(
        string access) =>
        access.ToLower() switch
        {
            "" => ValidationResult<CharacteristicVisibility, ValidationError>.Error(
                new ValidationError("Property 'access' is required")),
            "core" => CharacteristicVisibility.Core,
            "core-plus" => CharacteristicVisibility.CorePlus,
            "core_plus" => CharacteristicVisibility.CorePlus,
            "vertex" => CharacteristicVisibility.Vertex,
            "superuser" => CharacteristicVisibility.Superuser,
            "god" => CharacteristicVisibility.Hidden,
            _ => ValidationResult<CharacteristicVisibility, ValidationError>.Error(
                new ValidationError(
                    $"'{access}' is not a valid characteristic visibility. Valid values are 'GOD', 'CORE', 'CORE_PLUS', 'VERTEX', and 'SUPERUSER' (case insensitive).")),
        };

    /// <summary>
    /// A blank or whitespace-only symbol fails with its own message. The category, title and
    /// description checks below follow the same pattern.
    /// </summary>
    private ValidationResult<CharacteristicName, ValidationError> ValidateKey() =>
        RequireCharacteristicProperty(x => x.symbol)
            .Bind(key => string.IsNullOrWhiteSpace(key)
                ? ValidationResult<CharacteristicName, ValidationError>.Error(
                    new ValidationError("Characteristic symbol cannot be empty"))
                : new CharacteristicName(key));

    private ValidationResult<CharacteristicCategory, ValidationError> ValidateCategory() =>
        RequireCharacteristicProperty(x => x.category)
            .Bind(category => string.IsNullOrWhiteSpace(category)
                ? ValidationResult<CharacteristicCategory, ValidationError>.Error(
                    new ValidationError("Characteristic category cannot be empty"))
                : new CharacteristicCategory(category));

    private ValidationResult<CharacteristicTitle, ValidationError> ValidateTitle() =>
        RequireCharacteristicProperty(x => x.title)
            .Bind(title => string.IsNullOrWhiteSpace(title)
                ? ValidationResult<CharacteristicTitle, ValidationError>.Error(
                    new ValidationError("Characteristic title cannot be empty"))
                : new CharacteristicTitle(title));

    private ValidationResult<CharacteristicDescription, ValidationError> ValidateDescription() =>
        RequireCharacteristicProperty(x => x.description)
            .Bind(description => string.IsNullOrWhiteSpace(description)
                ? ValidationResult<CharacteristicDescription, ValidationError>.Error(
                    new ValidationError("Characteristic description cannot be empty"))
                : new CharacteristicDescription(description));

    protected ValidationResult<CommonProperties, ValidationError> ValidateCommonProperties()
    {
        // Curried so that each Apply below can supply one argument in turn. readable and writeable
        // fall back to false, and a null is_variant_classifier counts as false.
        Func<CharacteristicName, Func<CharacteristicCategory, Func<CharacteristicTitle,
            Func<CharacteristicDescription, Func<CharacteristicVisibility, CommonProperties>>>>> createCommonProperties =
            key => category => title => description => characteristicVisibility =>
                new CommonProperties(
                    Name: key,
                    Category: category,
                    Title: title,
                    Description: description,
                    CanRead: Json.readable ?? false,
                    CanWrite: Json.writeable ?? false,
                    IsVariantClassifier:
                    Json.is_variant_classifier is not null &&
                    Json.is_variant_classifier == true,
                    DefaultVisibility: characteristicVisibility,
                    SortOrder: SortOrder
                );

        // Map starts with the key result, and each Apply adds the next validated field. The result
        // types must line up with the curried parameters, with key first and visibility last.
        var commonProperties = ValidationResult.Map(createCommonProperties, ValidateKey())
            .Apply(ValidateCategory())
            .Apply(ValidateTitle())
            .Apply(ValidateDescription())
            .Apply(ValidateCharacteristicVisibility());

        // readable and writeable are also required here, so a JSON object missing either one fails
        // even though the constructor above would default them. The result type shows that the
        // value carried forward is the CommonProperties.
        return RequireCharacteristicProperty(x => x.writeable)
            .Combine(RequireCharacteristicProperty(x => x.readable))
            .Combine(commonProperties);
    }
}
