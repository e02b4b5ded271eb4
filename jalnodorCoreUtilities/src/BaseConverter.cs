/*
 * Turns a non-negative integer into digits of any alphabet, with base 36 as the common case. The
 * digits come out least significant first. For example, 36 gives "01": 36 / 36 leaves remainder 0,
 * then 1 / 36 leaves remainder 1. The byte-array overloads read the bytes as a little-endian
 * two's-complement BigInteger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace jalnodor.Core.Utilities;

public static class BaseConverter
{
    public static IEnumerable<T> ToCustomBase<T>(BigInteger number, IReadOnlyList<T> alphabet)
    {
        if (number < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(number), "Number must be positive.");
        }

        BigInteger alphabetSize = alphabet.Count;
        var current = number;

        // Zero produces no digits, so ToBase36 of zero is the empty string.
        while (current != 0)
        {
            current = BigInteger.DivRem(current, alphabetSize, out var remainder);
            int remainderIndex = (int)(remainder < 0 ? remainder + alphabetSize : remainder);
            yield return alphabet[remainderIndex];
        }
    }

    /// <summary>
    /// If the last byte has its high bit set, the value is negative and the call throws.
    /// </summary>
    public static IEnumerable<T> ToCustomBase<T>(byte[] number, IReadOnlyList<T> alphabet)
    {
        return ToCustomBase(new BigInteger(number), alphabet);
    }

    public static string ToBase36(this BigInteger number)
    {
        return new string(
            ToCustomBase(number, "0123456789abcdefghijklmnopqrstuvwxyz".ToCharArray()).ToArray()
        );
    }

    public static string ToBase36(this byte[] number)
    {
        return ToBase36(new BigInteger(number));
    }
}
