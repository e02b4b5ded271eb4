/*
 * Immutable pairing of a signal strength reading with its text description.
 */
namespace jalnodor.Events;

public record SignalStrengthDto(double rssi, string description);
