/*
 * Result of the IR temperature packet: a map from pixel number to temperature in °C, plus the IR
 * error flags.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace caldatix.OneSystem.Common.Tpms.Payload;

public class IrPayload : SensorPayload
{
    public IrPayload(byte sequence, byte payloadTypeId, byte errorFlags, IDictionary<byte, double> pixelTemperatures) 
        : base(sequence, payloadTypeId, errorFlags)
    {
        // ReadOnlyDictionary wraps the given dictionary rather than copying it, so later changes
        // to that dictionary show through here.
        PixelTemperatures = new ReadOnlyDictionary<byte, double>(pixelTemperatures);
    }

    public IrErrorFlags Errors => (IrErrorFlags)ErrorFlags;

    public IReadOnlyDictionary<byte, double> PixelTemperatures { get; }
}
