/*
 * Base for each decoded sensor payload; it holds the 6-bit sequence number, the plain first
 * payload byte and the raw error byte.
 */
namespace caldatix.OneSystem.Common.Tpms.Payload;

public abstract class SensorPayload
{
    protected SensorPayload(byte sequence, byte payloadTypeId, byte errorFlags)
    {
        Sequence = sequence;
        PayloadTypeId = payloadTypeId;
        ErrorFlags = errorFlags;
    }

    public byte Sequence { get; }

    public byte PayloadTypeId { get; }

    public byte ErrorFlags { get; }
}
