using System;
using System.Collections.Generic;
using System.Linq;

namespace caldatix.OneSystem.Common.Tpms.Encryption;

public static class PayloadCipher
{
    public static byte[] Encode(byte[] buffer, byte[] key)
    {
        if (key.Length != 32)
        {
            return Array.Empty<byte>();
        }

        var n = buffer.Length;
        var data = new byte[n];

        var param = Xor(buffer);

        for (var index = 0; index != n; ++index)
        {
            param ^= buffer[index];
            data[index] = (byte)(buffer[index] ^ Hash8((byte)(param ^ index), key));
            param ^= data[index];
        }

        return data;
    }

    public static byte[] Decode(byte[] buffer, byte[] key)
    {
        if (key.Length != 32)
        {
            return Array.Empty<byte>();
        }

        var n = buffer.Length;
        var data = new byte[n];

        var param = Xor(buffer);

        for (var index1 = 0; index1 != n; ++index1)
        {
            var index2 = n - 1 - index1;
            param ^= buffer[index2];
            data[index2] = (byte)(buffer[index2] ^ Hash8((byte)(param ^ index2), key));
            param ^= data[index2];
        }

        return data;
    }

    private static byte Xor(IEnumerable<byte> buffer)
    {
        return buffer.Aggregate<byte, byte>(0, (current, b) => (byte)(current ^ b));
    }
 
    private static byte Hash8(byte x, byte[] key)
    {
        return (byte)(key[x & 15] ^ key[16 + (x >> 4)]);
    }
}
