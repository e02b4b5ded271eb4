/*
 * Decodes the IR temperature packet into up to four pixel readings. After the identifier byte, ten
 * deciphered bytes form one bit stream: six bits of sequence, an error byte, then four
 * back-to-back 17-bit records. Each record is a 5-bit pixel number followed by a 12-bit raw
 * temperature. Pixel number 0 marks an unused record, which is left out of the result.
 */
using System.Collections.Generic;
using System.Linq;
using caldatix.OneSystem.Common.Tpms.Encryption;

namespace caldatix.OneSystem.Common.Tpms.Payload.Decoders;

public static class IrPayloadDecoder
{
    private const byte EmptyPixel = 0x00;
    private const byte MinSupportedPacketLength = 11;

    private const byte PixelNumberMask = 0b11111;
    private const ushort PixelTemperatureMask = 0b111111111111;

    private const double IrTemperatureFactor = 0.1;
    private const double IrTemperatureOffset = -40;

    public static bool TryDecode(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        sensorPayload = null;

        // Minimum supported version is 1.04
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

        var sequence = (byte)(decodedData[0] >> 2);
        // The low two bits of byte 0 become flag bits 6–7 and the top four bits of byte 1 become
        // bits 0–3, which leaves bits 4–5 zero.
        var errorFlags = (byte)(decodedData[0] << 6 | decodedData[1] >> 4);

        var pixelNumber1 = (byte)((decodedData[1] << 1 | decodedData[2] >> 7) & PixelNumberMask);
        // Raw values scale by 0.1 with a −40 offset: raw 650 gives 25.0, and the 12-bit range
        // spans −40.0 to 369.5.
        var pixelTemperature1 = 
            pixelNumber1 == EmptyPixel ? 0 : 
            (ushort)((decodedData[2] << 5 | decodedData[3] >> 3) & PixelTemperatureMask) * IrTemperatureFactor + IrTemperatureOffset;

        var pixelNumber2 = (byte)((decodedData[3] << 2 | decodedData[4] >> 6) & PixelNumberMask);
        var pixelTemperature2 = 
            pixelNumber2 == EmptyPixel ? 0 : 
            (ushort)((decodedData[4] << 6 | decodedData[5] >> 2) & PixelTemperatureMask) * IrTemperatureFactor + IrTemperatureOffset;

        var pixelNumber3 = (byte)((decodedData[5] << 3 | decodedData[6] >> 5) & PixelNumberMask);
        var pixelTemperature3 = 
            pixelNumber3 == EmptyPixel ? 0 : 
            (ushort)((decodedData[6] << 7 | decodedData[7] >> 1) & PixelTemperatureMask) * IrTemperatureFactor + IrTemperatureOffset;

        var pixelNumber4 = (byte)((decodedData[7] << 4 | decodedData[8] >> 4) & PixelNumberMask);
        var pixelTemperature4 = 
            pixelNumber4 == EmptyPixel ? 0 : 
            (ushort)((decodedData[8] << 8 | decodedData[9]) & PixelTemperatureMask) * IrTemperatureFactor + IrTemperatureOffset;

        // Keyed by pixel number; if a number repeats, the later record's temperature wins because
        // AddPixel assigns through the indexer.
        var pixelTemperatures = new Dictionary<byte, double>();

        AddPixel(pixelNumber1, pixelTemperature1, pixelTemperatures);
        AddPixel(pixelNumber2, pixelTemperature2, pixelTemperatures);
        AddPixel(pixelNumber3, pixelTemperature3, pixelTemperatures);
        AddPixel(pixelNumber4, pixelTemperature4, pixelTemperatures);

        sensorPayload = new IrPayload(sequence, packetIdentifier, errorFlags, pixelTemperatures);

        return true;
    }

    /// <summary>
    /// Skips empty records, so the dictionary holds only the pixels the packet reported.
    /// </summary>
    private static void AddPixel(byte pixelNumber, double pixelTemperature, IDictionary<byte, double> pixelDictionary)
    {
        if (pixelNumber != EmptyPixel)
        {
            pixelDictionary[pixelNumber] = pixelTemperature;
        }
    }
}
