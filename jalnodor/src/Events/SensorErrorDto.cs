/*
 * Immutable set of sensor fault flags plus a fault group label.
 */
namespace jalnodor.Events;

public record SensorErrorDto(
    bool error,
    bool voltageError,
    bool temperatureError,
    bool pressureError,
    bool accelerometerError,
    bool batteryLow,
    bool rblLow,
    string faultGroup
);
