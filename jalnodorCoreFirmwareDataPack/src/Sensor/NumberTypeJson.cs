/*
 * Describes a number's unit, optional bounds, scale, signedness, byte order and format.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record NumberTypeJson(string unit, double? min, double? max, double? scale, bool? signed, bool? bigendian, string? format);
