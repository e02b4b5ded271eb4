/*
 * Result of the IR auxiliary packet: two core temperatures in °C, a firmware version, a fault
 * code, a checksum and a pixel count.
 */
namespace caldatix.OneSystem.Common.Tpms.Payload;

public class IrMetaPayload : SensorPayload
{
    /// <summary>
    /// Passes 0 as the error flags, so ErrorFlags is always 0 for this payload type.
    /// </summary>
    public IrMetaPayload(
        byte sequence, byte payloadTypeId, 
        short irCoreTemperature1, short irCoreTemperature2, 
        FirmwareVersion version, 
        ushort faultCode, ushort checksum, byte pixelCount) 
        : base(sequence, payloadTypeId, 0)
    {
        IrCoreTemperature1 = irCoreTemperature1;
        IrCoreTemperature2 = irCoreTemperature2;
        Version = version;
        FaultCode = faultCode;
        Checksum = checksum;
        PixelCount = pixelCount;
    }

    public short IrCoreTemperature1 { get; }

    public short IrCoreTemperature2 { get; }

    public FirmwareVersion Version { get; }

    public ushort FaultCode { get; }

    public ushort Checksum { get; }

    public byte PixelCount { get; }
}
