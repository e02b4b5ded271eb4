/*
 * Groups one slot per kind of characteristic: number, array, text, enum and point map.
 */
namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record CharacteristicTypeJson(NumberTypeJson NUMBER, ArrayTypeJson ARRAY, TextTypeJson TEXT, EnumTypeJson ENUM, PointMapTypeJson POINT_MAP);
