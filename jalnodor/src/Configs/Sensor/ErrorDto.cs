/*
 * Turns error codes from Bluetooth operations and from setting a sensor configuration into
 * ErrorDto records that carry one readable description. The second mapping reuses the first for a
 * write failure that wraps an inner error.
 */
using SensorConfig = jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorConfig;

namespace jalnodor.Configs.Sensor;

public record ErrorDto(
    string description
)
{
    /// <summary>
    /// Each listed ErrorType gets a fixed sentence. Any other value, such as an integer cast to the
    /// enum, falls to the last arm and gives "Unknown error code." instead of throwing.
    /// </summary>
    public static ErrorDto FromErrorType(ErrorType errorType)
    {
        var description = errorType switch
        {
            ErrorType.Unknown => "Unknown error.",
            ErrorType.Denied => "Bluetooth device operation is denied.",
            ErrorType.BluetoothError => "Bluetooth error.",
            ErrorType.Unreachable => "Bluetooth device is unreachable.",
            ErrorType.GattError => "A requested Bluetooth LE GATT operation fails.",
            ErrorType.NotSupported => "A requested Bluetooth LE GATT operation is not supported.",
            ErrorType.GattServiceError => "Bluetooth LE GATT service discovery fails.",
            ErrorType.GattServiceNotFound => "A requested Bluetooth LE GATT UUID was not found.",
            ErrorType.GattProtocolError => "A protocol error was detected when communicating with a Bluetooth device.",
            ErrorType.GattOutOfRange => "A characteristic value received or to be set is out of range.",
            ErrorType.GattBluetoothUuidInvalid => "A requested Bluetooth LE GATT UUID was not valid.",
            _ => "Unknown error code."
        };

        return new ErrorDto(description);
    }

    /// <summary>
    /// Unlike the overload above, any case that is not listed here, null included, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static ErrorDto FromErrorType(SensorConfig.SetSensorConfigError errorType)
    {
        // A WriteConfigError prefixes the description of its inner Error, which it gets by calling
        // FromErrorType again. An inner error mapped to "Bluetooth error." gives "The following
        // error occurred while writing sensor config: Bluetooth error."
        var description = errorType switch
        {
            SensorConfig.SetSensorConfigError.CannotWriteToOfflineSensor =>
                "Cannot change sensor configuration while sensor is offline.",
            SensorConfig.SetSensorConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed =>
                "Changing manufacturer ID and series ID is not allowed.",
            SensorConfig.SetSensorConfigError.SensorIsNotClaimed =>
                "Sensor is not claimed.",
            SensorConfig.SetSensorConfigError.SensorConfigIsNotAllowedToWrite =>
                "Sensor config is not allowed to write.",
            SensorConfig.SetSensorConfigError.WriteConfigError error =>
                "The following error occurred while writing sensor config: " +
                FromErrorType(error.Error).description,
            _ => throw new ArgumentOutOfRangeException(nameof(errorType))
        };

        return new ErrorDto(description);
    }
}
