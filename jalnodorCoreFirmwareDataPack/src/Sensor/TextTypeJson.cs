/*
 * Holds minimum and maximum text lengths for text values, either of which may be null.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record TextTypeJson(int? min_length, int? max_length);
