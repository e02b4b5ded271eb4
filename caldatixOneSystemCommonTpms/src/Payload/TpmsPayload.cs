/*
 * Result of the IR TPMS and versioned TPMS packets: sensor readings plus the identifiers that tie
 * the sensor to a manufacturer, series, team, vehicle, wheel and tyre.
 */
namespace caldatix.OneSystem.Common.Tpms.Payload;

public class TpmsPayload : SensorPayload
{
    public TpmsPayload(byte sequence, byte payloadTypeId, byte errorFlags, double rbl, short coreTemperature,
        double voltage, short temperature, short acceleration, double pressure,
        byte manufacturerId, byte seriesId, ushort teamId, byte vehicleId, byte wheelPosition,
        byte tyreType, byte tyreSet)
        : base(sequence, payloadTypeId, errorFlags)
    {
        // The shown decoders put battery voltage (raw/2.56) into Rbl and battery current
        // ((raw*0.01+1)*1000 mA) into Voltage.
        Rbl = rbl;
        CoreTemperature = coreTemperature;
        Voltage = voltage;
        Temperature = temperature;
        Acceleration = acceleration;
        Pressure = pressure;
        ManufacturerId = manufacturerId;
        SeriesId = seriesId;
        TeamId = teamId;
        VehicleId = vehicleId;
        WheelPosition = wheelPosition;
        TyreType = tyreType;
        TyreSet = tyreSet;
    }

    public TpmsErrorFlags Errors => (TpmsErrorFlags)ErrorFlags;

    public double Rbl { get; }

    public short CoreTemperature { get; }

    public double Voltage { get; }

    public short Temperature { get; }

    public short Acceleration { get; }

    /// <summary>
    /// Pressure in kPa, already multiplied by the packet's 2.5 or 5 step.
    /// </summary>
    public double Pressure { get; }

    public byte ManufacturerId { get; }

    public byte SeriesId { get; }

    public ushort TeamId { get; }

    public byte VehicleId { get; }

    /// <summary>
    /// Holds 0–3, the same values as WheelPosition.
    /// </summary>
    public byte WheelPosition { get; }

    public byte TyreType { get; }

    public byte TyreSet { get; }
}
