/*
 * Enums for reading payload bytes: bit flags for the IR and TPMS error bytes, and the OEM sensor
 * state.
 */
using System;

namespace caldatix.OneSystem.Common.Tpms;

[Flags]
public enum IrErrorFlags
{
    NoErrors = 0,
    IrError = 1 << 0,
}

[Flags]
public enum TpmsErrorFlags
{
    NoErrors = 0,
    VoltageError = 1 << 0,
    TemperatureError = 1 << 1,
    PressureError = 1 << 2,
    AccelerometerError = 1 << 3,
    BatteryLow = 1 << 4,
    Reserved1 = 1 << 5,
    Reserved2 = 1 << 6,
    Reserved3 = 1 << 7
}

/// <summary>
/// The 3-bit state field from the OEM packet; all eight possible values have a name.
/// </summary>
public enum SensorState : byte
{
    Unknown = 0x00,
    Dormant = 0x01,
    Idle = 0x02,
    Slow = 0x03,
    Fast = 0x04,
    Burst = 0x05,
    Reserved1 = 0x06,
    Reserved2 = 0x07,
}
