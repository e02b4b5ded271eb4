/*
 * Holds one ECU configuration entry as an immutable record. Build it either through the
 * all-optional constructor or through the empty constructor with an object initializer that sets
 * every required member.
 */
using System.Diagnostics.CodeAnalysis;

namespace jalnodor.Configs.Ecu;

public record EcuConfigDto()
{
    /// <summary>
    /// SetsRequiredMembers lets callers of this constructor skip the required initializers, so any
    /// argument left out stays null, including the required ones.
    /// </summary>
    [SetsRequiredMembers]
    public EcuConfigDto(string? name = null, double? number = null, double[]? valBlk = null, string? ascii = null, string? description = null, string? unit = null, double? min = null, double? max = null, bool? readOnly = null, string? title = null, string? category = null, string? enumValue = null, string[]? enumOptions = null, bool? isCanIdCharacteristic = null) : this()
    {
        this.name = name;
        this.number = number;
        this.valBlk = valBlk;
        this.ascii = ascii;
        this.description = description;
        this.unit = unit;
        this.min = min;
        this.max = max;
        this.readOnly = readOnly;
        this.title = title;
        this.category = category;
        this.enumValue = enumValue;
        this.enumOptions = enumOptions;
        this.isCanIdCharacteristic = isCanIdCharacteristic;
    }

    /// <summary>
    /// Required only forces these five members to be assigned in an initializer, and null is still
    /// accepted as their value.
    /// </summary>
    public required string? name { get; init; }

    public required string? description { get; init; }

    public required string? category { get; init; }

    public required bool? readOnly { get; init; }

    public required string? title { get; init; }

    public double? number { get; init; }

    public double[]? valBlk { get; init; }

    /// <summary>
    /// numberFormat and enumValues have no constructor parameter, so only an initializer or a with
    /// expression can set them.
    /// </summary>
    public string? numberFormat { get; init; }

    public string? ascii { get; init; }

    public string? unit { get; init; }

    public double? min { get; init; }

    public double? max { get; init; }

    public string? enumValue { get; init; }

    public string[]? enumOptions { get; init; }

    public string[]? enumValues { get; init; }

    public bool? isCanIdCharacteristic { get; init; }
}
