/*
 * Immutable record of one received BLE sensor advertisement: when it was seen, the sender's
 * hardware address, its advertised name, the signal strength and the decoded SensorPayload. All
 * three constructors end in the first one, so each instance has all five values set exactly once.
 */
using System;
using System.Net.NetworkInformation;
using jalnodor.Core.Utilities;
using caldatix.OneSystem.Common.Tpms.Payload;

namespace caldatix.OneSystem.Common.Tpms.BleAdvertisements;

public class BleSensorAdvertisement
{
    public BleSensorAdvertisement(DateTimeOffset timestamp, PhysicalAddress address, string name, short signalStrength, SensorPayload payload) 
    {
        Timestamp = timestamp;
        Address = address;
        Name = name;
        SignalStrength = signalStrength;
        Payload = payload;
    }

    /// <summary>
    /// Takes the address as a packed integer and converts it with MacConverter.ToPhysicalAddress
    /// before chaining to the main constructor.
    /// </summary>
    public BleSensorAdvertisement(DateTimeOffset timestamp, ulong address, string name, short signalStrength, SensorPayload payload) 
        : this(timestamp, MacConverter.ToPhysicalAddress(address), name, signalStrength, payload)
    {
    }
        
    /// <summary>
    /// Stamps the advertisement with the current UTC time.
    /// </summary>
    public BleSensorAdvertisement(PhysicalAddress address, string name, short signalStrength, SensorPayload payload) 
        : this(DateTimeOffset.UtcNow, address, name, signalStrength, payload)
    {
    }

    public DateTimeOffset Timestamp { get; }

    public PhysicalAddress Address { get; }

    public string Name { get; }

    public short SignalStrength { get; }

    public SensorPayload Payload { get; }
}
