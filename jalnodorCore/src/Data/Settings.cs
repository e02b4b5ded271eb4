/*
 * Groups the stored program settings into sections: the CAN adapter, sensor monitoring, the user
 * interface, XCP discovery and Bluetooth. Each section is created with defaults, so none is null
 * on a new Settings.
 */
namespace jalnodor.Core.Data;

public class Settings
{
    public CanAdapterSettings CanAdapterSettings { get; set; } = new();
    public SensorMonitorSettings SensorMonitorSettings { get; set; } = new();
    public UserInterfaceSettings UserInterfaceSettings { get; set; } = new();
    public XcpSettings XcpSettings { get; set; } = new();
    public BluetoothSettings BluetoothSettings { get; set; } = new();
}

public class CanAdapterSettings
{
    /// <summary>
    /// EcuClientFacade maps this onto the DCS's manufacturer enum by member name. A name missing
    /// there makes Enum.Parse throw.
    /// </summary>
    public CanAdapterManufacturerType Manufacturer { get; set; }
    /// <summary>
    /// Passed to the DCS as its adapter type.
    /// </summary>
    public int HardwareType { get; set; }
    public int Channel { get; set; }
    public int BaudRate { get; set; }
}

public class SensorMonitorSettings
{
    /// <summary>
    /// 60 seconds unless set.
    /// </summary>
    public int OfflineSensorTimeoutInSeconds { get; set; } = 60;
    /// <summary>
    /// 1013 mbar unless set.
    /// </summary>
    public int SensorReferencePressureInMillibars { get; set; } = 1013;
}

public class UserInterfaceSettings
{
    public SensorHeader SensorHeader { get; set; }
    public Theme Theme { get; set; }
    public CarType CarType { get; set; }
    public PressureUnit PressureUnit { get; set; }
    public TemperatureUnit TemperatureUnit { get; set; }
    public bool AllowManualPositioning { get; set; }
    public bool ShowCompensatedPressure { get; set; }
    /// <summary>
    /// 20 unless set.
    /// </summary>
    public double sensorReferenceTemperature { get; set; } = 20;

    /// <summary>
    /// The web UI's own state, as JSON text.
    /// </summary>
    public string UiStorage { get; set; } = "{}";
}

/// <summary>
/// The XCP broadcast used to discover ECUs on the CAN bus; the timeout is in milliseconds.
/// </summary>
public class XcpSettings
{
    /// <summary>
    /// 0 until set. Connect runs its discovery broadcast on this id.
    /// </summary>
    public uint BroadcastId { get; set; }
    /// <summary>
    /// 1000 ms by default, widened to uint when Connect passes it to Discover as the timeout.
    /// </summary>
    public ushort BroadcastTimeout { get; set; } = 1000;
}

/// <summary>
/// A record, unlike the other sections, so two instances with the same mode compare equal.
/// </summary>
public record BluetoothSettings
{
    public BluetoothMode BluetoothMode { get; set; }
}

public enum CanAdapterManufacturerType { Peak, Vector, Kvaser }

public enum BluetoothMode { Windows, Dongle }

public enum SensorHeader { Position, Address }

public enum Theme { Light, Dark }

public enum CarType { Car, Motorbike }

public enum PressureUnit { Millibar, Bar, Psi, Kilopascal }

public enum TemperatureUnit { Celsius, Fahrenheit }
