/*
 * Reversible byte scrambler used by the payload decoders. Each byte is XORed with a key byte
 * chosen from its index and from the XOR of all the other bytes, so Decode undoes Encode when both
 * use the same 32-byte key. A key of any other length yields an empty array, and callers detect
 * that by comparing lengths.
 */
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

        var chain = Xor(buffer);

        // Before the XOR, chain holds the ciphertext of earlier bytes and the plaintext of later
        // ones; Decode walks backwards so that it rebuilds this same value at every index.
        for (var index = 0; index != n; ++index)
        {
            chain ^= buffer[index];
            data[index] = (byte)(buffer[index] ^ Hash8((byte)(chain ^ index), key));
            chain ^= data[index];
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

        var chain = Xor(buffer);

        for (var step = 0; step != n; ++step)
        {
            var index = n - 1 - step;
            chain ^= buffer[index];
            data[index] = (byte)(buffer[index] ^ Hash8((byte)(chain ^ index), key));
            chain ^= data[index];
        }

        return data;
    }

    private static byte Xor(IEnumerable<byte> buffer)
    {
        return buffer.Aggregate<byte, byte>(0, (current, b) => (byte)(current ^ b));
    }
 
    private static byte Hash8(byte x, byte[] key)
    {
        // The low nibble of x picks from key bytes 0–15 and the high nibble from 16–31, so x =
        // 0x3A uses key[10] ^ key[19].
        return (byte)(key[x & 15] ^ key[16 + (x >> 4)]);
    }
}
