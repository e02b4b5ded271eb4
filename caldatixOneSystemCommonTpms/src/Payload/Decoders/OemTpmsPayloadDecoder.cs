/*
 * Decodes the OEM TPMS packet (identifier 0x05). Up to the 11-bit pressure, its deciphered bytes
 * share the sensor layout of the TPMS decoders, with pressure always scaled by the 5 kPa step.
 * After that they carry a 3-bit sensor state and a major/minor firmware version instead of the
 * identity fields.
 */
using System.Linq;
using caldatix.OneSystem.Common.Tpms.Encryption;

namespace caldatix.OneSystem.Common.Tpms.Payload.Decoders;

public static class OemTpmsPayloadDecoder
{
    private const byte MinSupportedPacketLength = 14;

    public static bool TryDecode(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        sensorPayload = null;

        if (payload.Length < MinSupportedPacketLength)
        {
            return false;
        }

        var packetIdentifier = payload[0];
        var data = payload.Skip(1).ToArray();

        var decodedData = PayloadCipher.Decode(data, key);

        if (decodedData.Length != data.Length)
        {
            return false;
        }

        // Decoded byte i is payload byte i + 1; only bytes 0–9 are read, yet the 14-byte minimum
        // still applies.
        var sequence = (byte)(decodedData[0] >> 2);
        var errorFlags = (byte)(decodedData[0] << 6 | decodedData[1] >> 2);
        // Battery voltage value (V) with fraction step of 0.01V. BatteryVoltage/{BatteryVoltageFractionStep=256}
        var batteryVoltage = (byte)(decodedData[1] << 6 | decodedData[2] >> 2) / 2.56;
        // Core temperature in degrees Celsius (C).
        var coreTemperature = (short)((byte)(decodedData[2] << 6 | decodedData[3] >> 2) - 40.0);
        // Internal battery current value (mA) with fraction step of 10mA. (CurrentValue/{PowerConsumptionFractionStep=100}+1)*{PowerConsumptionOnesMask=1000}
        var batteryCurrent = (((byte)(decodedData[3] << 6 | decodedData[4] >> 2) * .01) + 1.0) * 1000.0;
        // Tyre temperature value in degrees Celsius (C).
        var temperature = (short)((byte)(decodedData[4] << 6 | decodedData[5] >> 2) - 40);
        var acceleration = (short)((byte)(decodedData[5] << 6 | decodedData[6] >> 2) * 2 - 10);
        // Pressure value in KPa. PressureValue[KPa]*{PressureFactor=5}
        var pressure = (ushort)((decodedData[6] & 3) << 9 | decodedData[7] << 1 | decodedData[8] >> 7) * PressureFactor.ExtendedRange;

        // Mask 0x70 takes bits 4–6 of byte 8, just below its top pressure bit, giving 0–7, and
        // SensorState names all of these values.
        var state = (SensorState)((byte)(decodedData[8] & 112) >> 4);
        var majorVersion = (byte)(decodedData[8] & 15);
        var minorVersion = (byte)((decodedData[9] & 240) >> 4);
        // Build keeps its default of 0, so ToString gives forms such as 2.3.0.
        var firmwareVersion = new FirmwareVersion(majorVersion, minorVersion);

        // As in the other TPMS decoders, battery voltage fills the rbl slot and battery current
        // fills the voltage slot.
        sensorPayload = new OemTpmsPayload(sequence, packetIdentifier, errorFlags, 
            batteryVoltage, coreTemperature, batteryCurrent, temperature, acceleration, pressure, 
            state, firmwareVersion);

        return true;
    }
}
