namespace caldatix.OneSystem.Common.Tpms.Payload;

/// <summary>
/// Values below Tpms4xPacket are treated as identifiers by BlePayloadDecoder. A new identifier must
/// stay below 0x40.
/// </summary>
internal static class PacketIdentifier
{
    // Legacy, do not use with new devices
    public const byte IrTpmsLegacyPacket = 0x00;

    // IR TPMSIR 5.0 sends its packet with this Identifier
    public const byte IrTempsPacket = 0x01;

    public const byte IrTpmsPacket = 0x02;

    // IR TPMSIR 1.2
    public const byte IrAuxiliaryPacket = 0x03;

    public const byte OemTpmsPacket = 0x05;

    public const byte Tpms4xPacket = 0x40;

    /// <summary>
    /// Keeps the high nibble, which selects the protocol major version.
    /// </summary>
    public const byte MajorVersionMask = 0b11110000;
}
