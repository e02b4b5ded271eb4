/*
 * Turns a MAC address packed into the low 48 bits of a ulong into a PhysicalAddress, most
 * significant byte first.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace caldatix.OneSystem.Common.Tpms.Converters;

public static class MacConverter
{
    public static PhysicalAddress ToPhysicalAddress(ulong address)
    {
        var reversedAddressBytes = BitConverter.GetBytes(address);

        byte[] addressBytes = reversedAddressBytes.Take(6).ToArray();

        // On little-endian hosts GetBytes puts the low byte first, so reversing turns
        // 0xAABBCCDDEEFF into AA-BB-CC-DD-EE-FF.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(addressBytes);
        }

        return new PhysicalAddress(addressBytes);
    }
}
