/*
 * Pairs an enum element's name with a numeric value that may be null.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record EnumElementJson(string name, double? value);
