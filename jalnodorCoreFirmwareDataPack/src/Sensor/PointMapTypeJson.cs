/*
 * Declares an empty record with no members; as with any record, all instances compare equal.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record PointMapTypeJson();
