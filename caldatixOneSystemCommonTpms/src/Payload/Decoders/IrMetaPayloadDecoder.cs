/*
 * Decodes the IR auxiliary packet. The identifier byte stays plain, and the rest is deciphered and
 * read as a sequence number, two core temperatures, a firmware version and, depending on packet
 * length, a fault code, a checksum and a pixel count. Shorter packets get fixed defaults for the
 * fields they lack.
 */
using System.Linq;
using caldatix.OneSystem.Common.Tpms.Encryption;

namespace caldatix.OneSystem.Common.Tpms.Payload.Decoders;

public static class IrMetaPayloadDecoder
{
    private const byte MinSupportedPacketLength = 9;                // Original firmware versions <= 1.0
    private const byte MinSupportedPacketLengthV1_1 = 11;           // Version 1.1 adds fault code and checksum
    private const byte MinSupportedPacketLengthV1_2 = 14;           // Version 1.2 adds pixel count

    private const short IrTemperatureOffset = -40;

    // Default values for original TPMSIR2 that doesn't report these values
    private const ushort DefaultFaultCode = 0;
    private const ushort DefaultChecksum = 0;
    private const byte DefaultPixelCount = 8;

    public static bool TryDecode(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        sensorPayload = null;

        // Minimum supported version is 1.0
        if (payload.Length < MinSupportedPacketLength)
        {
            return false;
        }

        // Length limits count the identifier byte, so decoded byte i is payload byte i + 1; a
        // 9-byte packet yields decoded bytes 0–7.
        var packetIdentifier = payload[0];
        var data = payload.Skip(1).ToArray();

        var decodedData = PayloadCipher.Decode(data, key);

        // A key that is not 32 bytes makes Decode return an empty array, which fails this check.
        if (decodedData.Length != data.Length)
        {
            return false;
        }

        var sequence = (byte)(decodedData[0] >> 2);
        // Temperatures are transmitted with a 40 C offset.
        var irCoreTemperature1 = (short)(decodedData[1] + IrTemperatureOffset);
        // A raw byte of 65 gives 25.
        var irCoreTemperature2 = (short)(decodedData[2] + IrTemperatureOffset);
        byte minorVersion = (byte)(decodedData[3] >> 4);
        byte patchVersion = (byte)(decodedData[3] & 0xF);

        var build = (uint)(decodedData[4] << 24 | decodedData[5] << 16 | decodedData[6] << 8 | decodedData[7]);

        // The high nibble of byte 3 goes into Major and the low nibble into Minor, while bytes 4–7
        // form a big-endian 32-bit build.
        var firmwareVersion = new FirmwareVersion(minorVersion, patchVersion, build);

        var faultCode = payload.Length >= MinSupportedPacketLengthV1_1 
            ? (ushort)(decodedData[8] << 8 | decodedData[9])
            : DefaultFaultCode;

        var checksum = payload.Length >= MinSupportedPacketLengthV1_2
            ? (ushort)(decodedData[10] << 8 | decodedData[11])
            : DefaultChecksum;

        // The pixel count is the top six bits of decoded byte 12; shorter packets report the
        // default of 8.
        var pixelCount = payload.Length >= MinSupportedPacketLengthV1_2
            ? (byte)(decodedData[12] >> 2)
            : DefaultPixelCount;

        sensorPayload = new IrMetaPayload(sequence, packetIdentifier, 
            irCoreTemperature1, irCoreTemperature2, 
            firmwareVersion, faultCode, checksum, pixelCount);

        return true;
    }
}
