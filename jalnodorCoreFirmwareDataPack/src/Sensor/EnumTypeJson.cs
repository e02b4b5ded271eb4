/*
 * Holds, as an array, the elements that make up one enumeration type.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record EnumTypeJson(EnumElementJson[] elements);
