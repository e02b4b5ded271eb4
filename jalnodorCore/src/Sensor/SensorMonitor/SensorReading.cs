using System.Net.NetworkInformation;
using caldatix.OneSystem.Common.Tpms.Models;
using jalnodor.Core.FirmwareDataPack.Sensor;

namespace jalnodor.Core.Sensor.SensorMonitor;

/// <summary>
/// What is known of a sensor from its advertisements: each kind of payload it sends updates its own
/// part, the rest is kept from earlier ones.
/// </summary>
public record SensorReading(PhysicalAddress Address)
{
    public SensorType? SensorType { get; init; }
    public Temperature? Temperature { get; init; }
    public IEnumerable<KeyValuePair<int, Temperature>>? PointTemperatures { get; init; }
    public Pressure? Pressure { get; init; }
    public SignalStrength? SignalStrength { get; init; }
    public BatteryLevel? BatteryLevel { get; init; }
    public SensorName? SensorName { get; init; }
    public DateTimeOffset? LastSeenTimestamp { get; init; }
    public FirmwareVersion? FirmwareVersion { get; init; }
    public BatteryVoltage? BatteryVoltage { get; init; }
    public Temperature? CoreTemperature { get; init; }
    public VehicleId? VehicleId { get; init; }
    public SecurityCode? SecurityCode { get; init; }
    public WheelPosition? WheelPosition { get; init; }
    public TyreType? TyreType { get; init; }
    public TyreSet? TyreSet { get; init; }
    public SensorError? SensorError { get; init; }
    public IrSensorError? IrSensorError { get; init; }
    public bool? FirmwareUpdateAvailable { get; init; }
    public ushort? FaultCode { get; init; }
    public string? FaultCodeDescription { get; init; }
    public bool? IsConnectable { get; init; }
}

public record Pressure(double InMillibars);

/// <summary>
/// The signal in dBm, and a word for it.
/// </summary>
public record SignalStrength(double Rssi, string Description);

public record BatteryLevel(int AsPercentage);

public record SensorName(string Name);

public record BatteryVoltage(double InMilliVolt);

public record VehicleId(int Id);

/// <summary>
/// The licence's alias of the sensor's manufacturer, series and team ids.
/// </summary>
public record SecurityCode(string Alias);

public record TyreType(int Type);

public record TyreSet(int Set);

public record SensorError(bool Error, bool VoltageError, bool TemperatureError, bool PressureError, bool AccelerometerError,
    bool BatteryLow, bool RblLow, string FaultGroupString);

public record IrSensorError(bool Error, bool IrError);
