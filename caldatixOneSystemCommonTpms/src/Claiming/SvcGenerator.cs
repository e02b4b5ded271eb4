/*
 * Turns a MAC address into a three-digit claim code by hashing a fixed salt followed by the
 * address bytes with SHA-256 and taking the result modulo 1000.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace caldatix.OneSystem.Common.Tpms.Claiming;

public static class SvcGenerator
{
    private static readonly byte[] Salt = Convert.FromBase64String("UExBQ0VIT0xERVJfU0FMVA==");
    private static readonly BigInteger Mod = new(1000);

    public static string GenerateCode(byte[] macAddress)
    {
        // BigInteger reads the hash as little-endian two's complement, so the zero byte appended
        // by GetHashData keeps it non-negative; the remainder then lies in 0–999, and D3 pads it,
        // e.g. 7 becomes 007.
        var claimCode = new BigInteger(GetHashData(Salt.Concat(macAddress).ToArray())) % Mod;

        return claimCode.ToString("D3");
    }

    public static string GenerateCode(string macAddress)
    {
        return GenerateCode(System.Net.NetworkInformation.PhysicalAddress.Parse(macAddress).GetAddressBytes());
    }

    private static byte[] GetHashData(byte[] input)
    {
        return SHA256.HashData(input)
            .Append((byte)0)
            .ToArray();
    }
}
