/*
 * Entry point that sends a raw BLE payload to the matching packet decoder based on its first byte.
 * Values below 0x40 are packet identifiers and are switched on directly. Any other value is a
 * protocol version whose high nibble must be 0x4. Each path returns false with a null payload when
 * nothing matches.
 */
namespace caldatix.OneSystem.Common.Tpms.Payload.Decoders;

public static class BlePayloadDecoder
{
    /// <summary>
    /// The payload must hold at least one byte, because payload[0] is read before any length check.
    /// </summary>
    public static bool TryDecode(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        if (payload[0] < PacketIdentifier.Tpms4xPacket) // Is the first byte the Packet Identifier.
        {
            return TryDecodePacketIds(payload, key, out sensorPayload);
        }
        else // Is the first byte the Protocol Version.
        {
            return TryDecodePacketVersions(payload, key, out sensorPayload);
        }
    }

    private static bool TryDecodePacketIds(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        sensorPayload = null;

        switch (payload[0])
        {
            case PacketIdentifier.OemTpmsPacket:
                return OemTpmsPayloadDecoder.TryDecode(payload, key, out sensorPayload);
            // Legacy and current IR TPMS identifiers share one decoder, which picks the pressure
            // scale from the identifier.
            case PacketIdentifier.IrTpmsLegacyPacket:
            case PacketIdentifier.IrTpmsPacket:
                return IrTpmsPayloadDecoder.TryDecode(payload, key, out sensorPayload);
            case PacketIdentifier.IrTempsPacket: // IrTpms 5.0 sends this packet identified
                return IrPayloadDecoder.TryDecode(payload, key, out sensorPayload);
            case PacketIdentifier.IrAuxiliaryPacket:
                return IrMetaPayloadDecoder.TryDecode(payload, key, out sensorPayload);
            default:
                return false;
        }
    }

    private static bool TryDecodePacketVersions(byte[] payload, byte[] key, out SensorPayload sensorPayload)
    {
        sensorPayload = null;

        // The mask keeps only the high nibble, so 0x40 through 0x4F all decode as TPMS while 0x50
        // returns false.
        if ((payload[0] & PacketIdentifier.MajorVersionMask) == PacketIdentifier.Tpms4xPacket)
        {
            return TpmsPayloadDecoder.TryDecode(payload, key, out sensorPayload);
        }

        return false;
    }
}
