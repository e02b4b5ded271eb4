/*
 * Result of the OEM TPMS packet: sensor readings plus the sensor's operating state and firmware
 * version.
 */
namespace caldatix.OneSystem.Common.Tpms.Payload;

public class OemTpmsPayload : SensorPayload
{
    public OemTpmsPayload(byte sequence, byte payloadTypeId, byte errorFlags, double rbl, short coreTemperature, double voltage, short temperature, short acceleration, double pressure, SensorState state, FirmwareVersion version) 
        : base(sequence, payloadTypeId, errorFlags)
    {
        // The shown decoder passes battery voltage (raw/2.56) in here and battery current in mA as
        // voltage.
        Rbl = rbl;
        CoreTemperature = coreTemperature;
        Voltage = voltage;
        Temperature = temperature;
        Acceleration = acceleration;
        Pressure = pressure;
        State = state;
        Version = version;
    }

    /// <summary>
    /// Reinterprets the raw error byte; TpmsErrorFlags gives a name to each of its eight bits.
    /// </summary>
    public TpmsErrorFlags Errors => (TpmsErrorFlags)ErrorFlags;

    public double Rbl { get; }

    public short CoreTemperature { get; }

    public double Voltage { get; }

    public short Temperature { get; }

    public short Acceleration { get; }

    public double Pressure { get; }

    public SensorState State { get; }

    public FirmwareVersion Version { get; }
}
