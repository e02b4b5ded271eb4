/*
 * Decodes the versioned TPMS packet, which is reached when the first byte's high nibble is 0x4.
 * That first byte stays plain and becomes PayloadTypeId. The 13 deciphered bytes after it follow
 * the same bit layout as the IR TPMS decoder, but pressure always uses the 2.5 kPa step, so raw
 * 400 gives 1000 kPa.
 */
using System.Linq;
using caldatix.OneSystem.Common.Tpms.Encryption;

namespace caldatix.OneSystem.Common.Tpms.Payload.Decoders;

public static class TpmsPayloadDecoder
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

        // A key that is not 32 bytes makes Decode return an empty array, so this length check
        // turns a bad key into false.
        if (decodedData.Length != data.Length)
        {
            return false;
        }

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
        // Acceleration is raw*2 − 10, so raw 0 gives −10 and raw 255 gives 500.
        var acceleration = (short)((byte)(decodedData[5] << 6 | decodedData[6] >> 2) * 2 - 10);
        // Pressure value in KPa. PressureValue[KPa]*{PressureFactor=2.5}
        var pressure = (ushort)((decodedData[6] & 3) << 9 | decodedData[7] << 1 | decodedData[8] >> 7) * PressureFactor.NormalRange;

        // The identity fields follow the last pressure bit: manufacturer 5 bits, series 6, team 10
        // (0–1023), vehicle 5, wheel 2, tyre type 4 and tyre set 7, ending exactly at the end of
        // byte 12.
        var manufacturerId = (byte)((decodedData[8] >> 2) & 0x1F);
        var seriesId = (byte)(((decodedData[8] & 0x3) << 4) | ((decodedData[9] >> 4) & 0x0F));
        var teamId = (ushort)(((decodedData[9] & 0x0F) << 6) | ((decodedData[10] >> 2) & 0x3F));
        var vehicleId = (byte)(((decodedData[10] & 0x03) << 3) | ((decodedData[11] >> 5) & 0x07));
        // Two bits give 0–3, the same range as WheelPosition, but the value is kept as a byte.
        var wheelPosition = (byte)((decodedData[11] >> 3) & 0x03);
        var tyreType = (byte)(((decodedData[11] & 0x07) << 1) | ((decodedData[12] >> 7) & 0x01));
        var tyreSet = (byte)(decodedData[12] & 0x7F);

        sensorPayload = new TpmsPayload(sequence, packetIdentifier, errorFlags,
            batteryVoltage, coreTemperature, batteryCurrent, temperature, acceleration, pressure,
            manufacturerId, seriesId, teamId, vehicleId, wheelPosition, tyreType, tyreSet);

        return true;
    }
}
