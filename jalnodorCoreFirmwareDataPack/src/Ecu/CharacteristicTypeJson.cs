/*
 * Immutable records describe a characteristic's type, with one member per kind, each holding its
 * own unit, limits, format or enum elements.
 */
namespace jalnodor.Core.FirmwareDataPack.Ecu;

/// <summary>
/// ENUM and ENUM_BLOCK share one record shape, so both carry the same named element list.
/// </summary>
public record CharacteristicTypeJson(NumberTypeJson NUMBER, ValueBlockTypeJson VALUE_BLOCK, TextTypeJson TEXT, EnumTypeJson ENUM, EnumTypeJson ENUM_BLOCK);

public record NumberTypeJson(string unit, double? min, double? max, string format);

public record ValueBlockTypeJson(double? min, double? max, string format);

public record TextTypeJson;

public record EnumTypeJson(EnumElementJson[] elements);

public record EnumElementJson(string name, double? value);
