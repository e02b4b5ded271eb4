/*
 * Immutable record carrying two error flags reported for an infrared sensor.
 */
namespace jalnodor.Events;

public record IrSensorErrorDto(bool error, bool irError);
