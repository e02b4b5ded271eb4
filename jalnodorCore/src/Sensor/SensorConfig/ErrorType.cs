namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// Why a sensor's characteristics could not be read or written; the DCS's Bluetooth errors come
/// down to these.
/// </summary>
public enum ErrorType
{
    Unknown,
    Denied,
    BluetoothError,
    Unreachable,
    GattError,
    NotSupported,
    GattServiceError,
    GattServiceNotFound,
    GattProtocolError,
    GattOutOfRange,
    GattBluetoothUuidInvalid,
    InvalidCharacteristicFormat
}
