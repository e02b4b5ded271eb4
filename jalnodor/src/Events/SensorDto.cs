/*
 * Converts an internal sensor reading into a flat, nullable transfer record for event output, and
 * lets that record be changed in place from a set of property differences. FromSensorReading reads
 * the license mode once and, in Random mode, leaves out measured values and vehicle and tyre
 * identity while still passing on status, battery and error data. The Apply overloads write values
 * onto the record's properties through reflection, one difference at a time.
 */
using jalnodor.Core;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;
using caldatix.OneSystem.Common.Tpms.Models;

namespace jalnodor.Events;

/// <summary>
/// Every member except address is optional, so null means the value is absent from the reading or
/// withheld by the license mode.
/// </summary>
public record SensorDto(
    string address,
    string?
        sensorType = null,
    double? temperature = null,
    PointTemperaturesDto? pointTemperatures = null,
    double? pressure = null,
    SignalStrengthDto? signalStrength = null,
    int? batteryLevel = null,
    string? name = null,
    long? lastTimestamp = null,
    string?
        firmwareVersion =
            null,
    double? batteryVoltage = null,
    double? coreTemperature = null,
    int? vehicleId = null,
    string? securityIdAlias = null,
    string?
        wheelPosition = null,
    int? tyreType = null,
    int? tyreSet = null,
    SensorErrorDto? sensorError = null,
    IrSensorErrorDto? irSensorError = null,
    bool? connected = null,
    bool? firmwareUpdateAvailable = null,
    SensorClaimedStatus? sensorClaimed = null,
    ushort? faultCode = null,
    string? faultCodeDescription = null,
    bool? connectable = null)
{
    public static SensorDto FromSensorReading(
        LicenseCheck licenseCheck,
        ConnectionStatus connectionStatus,
        SensorClaimedStatus sensorClaimedStatus,
        Core.Sensor.SensorMonitor.SensorReading r)
    {
        // Read once so that every field below is checked against the same mode; in Random mode
        // eight fields become null: temperature, point temperatures, pressure, vehicle id,
        // security alias, tyre type, tyre set and the firmware-update flag, while core temperature
        // and battery values still pass through.
        var licenseMode = licenseCheck.LicenseMode;
        // The address bytes become hyphenated hex, so bytes 0x0A, 0x1B, 0x2C give "0A-1B-2C". A
        // sensor type other than TPMS or IR maps to null, but a non-null wheel position outside
        // the four corners throws ArgumentOutOfRangeException. Connected is true for every status
        // except Offline.
        return new SensorDto(
            address: BitConverter.ToString(r.Address.GetAddressBytes()),
            sensorType: r.SensorType switch
            {
                Core.FirmwareDataPack.Sensor.SensorType.TPMS => "TPMS",
                Core.FirmwareDataPack.Sensor.SensorType.IR => "TPMS-IR",
                _ => null
            },
            temperature: licenseMode == LicenseMode.Random ? null : r.Temperature?.InCelsius,
            pointTemperatures: r.PointTemperatures != null && licenseMode != LicenseMode.Random
                ? new PointTemperaturesDto(r.PointTemperatures
                    .Select(kvp => new KeyValuePair<int, double>(kvp.Key, kvp.Value.InCelsius)))
                : null,
            pressure: licenseMode == LicenseMode.Random ? null : r.Pressure?.InMillibars,
            signalStrength: r.SignalStrength != null
                ? new SignalStrengthDto(r.SignalStrength.Rssi, r.SignalStrength.Description)
                : null,
            batteryLevel: r.BatteryLevel?.AsPercentage,
            name: r.SensorName?.Name,
            lastTimestamp: r.LastSeenTimestamp?.ToUnixTimeMilliseconds(),
            firmwareVersion: r.FirmwareVersion?.CurValue,
            batteryVoltage: r.BatteryVoltage?.InMilliVolt,
            coreTemperature: r.CoreTemperature?.InCelsius,
            vehicleId: licenseMode == LicenseMode.Random ? null : r.VehicleId?.Id,
            securityIdAlias: licenseMode == LicenseMode.Random ? null : r.SecurityCode?.Alias,
            wheelPosition: r.WheelPosition switch
            {
                WheelPosition.FrontLeft => "FL",
                WheelPosition.FrontRight => "FR",
                WheelPosition.RearLeft => "RL",
                WheelPosition.RearRight => "RR",
                null => null,
                _ => throw new ArgumentOutOfRangeException()
            },
            tyreType: licenseMode == LicenseMode.Random ? null : r.TyreType?.Type,
            tyreSet: licenseMode == LicenseMode.Random ? null : r.TyreSet?.Set,
            sensorError: r.SensorError != null
                ? new SensorErrorDto(r.SensorError.Error, r.SensorError.VoltageError, r.SensorError.TemperatureError,
                    r.SensorError.PressureError, r.SensorError.AccelerometerError, r.SensorError.BatteryLow,
                    r.SensorError.RblLow, r.SensorError.FaultGroupString)
                : null,
            irSensorError: r.IrSensorError != null
                ? new IrSensorErrorDto(r.IrSensorError.Error, r.IrSensorError.IrError)
                : null,
            connected: (connectionStatus != ConnectionStatus.Offline),
            firmwareUpdateAvailable: licenseMode == LicenseMode.Random ? null : r.FirmwareUpdateAvailable,
            sensorClaimedStatus,
            faultCode: r.FaultCode,
            faultCodeDescription: r.FaultCodeDescription,
            connectable: r.IsConnectable);
    }

    /// <summary>
    /// Apply the given difference onto the target.
    /// </summary>
    public void Apply(ObjectDifference difference)
    {
        // The member must be a PropertyInfo or the cast throws InvalidCastException; the value is
        // written onto this instance, so every holder of the reference sees the change.
        var (memberInfo, proposedValue) = difference;
        ((System.Reflection.PropertyInfo)memberInfo).SetValue(this, proposedValue);
    }

    public void Apply(IEnumerable<ObjectDifference> differences)
    {
        // Differences run in order, so when two target the same property the later one wins, and
        // an exception stops the loop with the earlier ones already applied.
        foreach (var difference in differences) Apply(difference);
    }
}
