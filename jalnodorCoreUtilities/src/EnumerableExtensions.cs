/*
 * Splits a sequence into consecutive groups of a fixed size, reading the source once through a
 * single enumerator.
 */
using System.Collections.Generic;
using System.Linq;

namespace jalnodor.Core.Utilities;

public static class EnumerableExtensions
{
    public static IEnumerable<IEnumerable<T>> ChunkBySize<T>(this IEnumerable<T> source, int chunkSize)
    {
        if (chunkSize < 1)
        {
            throw new System.ArgumentException("Chunk must be positive.");
        }

        using var enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var chunk = new T[chunkSize];
            int i = 0;
            do
            {
                chunk[i] = enumerator.Current;
                i++;
            } while (i < chunkSize && enumerator.MoveNext());

            // Every chunk gets a new array, so earlier chunks stay valid. Only the last chunk can
            // be short: 5 items with size 2 give [a,b], [c,d] and then Take(1) of [e].
            yield return i == chunkSize ? chunk : chunk.Take(i);
        }
    }
}
