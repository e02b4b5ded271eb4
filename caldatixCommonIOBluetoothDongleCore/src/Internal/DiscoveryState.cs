/*
 * Holds one device's discovery results: the address given at construction, and a map from
 * characteristic UUID to its info that starts empty.
 */
using System.Collections.Generic;
using System;



namespace caldatix.Common.IO.Bluetooth.Dongle.Core.Internal
{

    internal class DiscoveryState
    {
        public readonly Dictionary<Guid, CharacteristicInfo> Characteristics;
        public readonly string DeviceAddress;

        public DiscoveryState(string deviceAddress)
        {
            Characteristics = new();
            DeviceAddress = deviceAddress;
        }
    }
}
