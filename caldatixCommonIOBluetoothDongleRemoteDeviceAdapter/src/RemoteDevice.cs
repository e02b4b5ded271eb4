/*
 * Builds a remote-device adapter whose address is formatted from a numeric dongle device id.
 */
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Dongle.Core;
using System;
using System.Linq;

namespace caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter;

public static class RemoteDevice
{
    public static IAsyncDisposableRemoteDevice Create(DongleApi api, ulong deviceId)
    {
        // On a little-endian host, GetBytes puts the lowest byte first, so taking six and
        // reversing turns 0x0000AABBCCDDEEFF into AA:BB:CC:DD:EE:FF.
        var idBytes = BitConverter.GetBytes(deviceId)
                                  .Take(6)
                                  .Reverse()
                                  .ToArray();
        var address = BitConverter.ToString(idBytes).Replace("-", ":");

        return new RemoteDeviceAdapter(api, address);
    }
}
