using System.Collections.Generic;
using System.Threading.Tasks;

namespace caldatix.Common.Utilities.File
{
    /// <summary>
    /// Loads a file and hands it out in chunks of a fixed size.
    /// </summary>
    public interface IFileLoader
    {
        Task Load(string path, int chunkSize);

        int ChunkCount { get; }

        /// <summary>
        /// The loaded file in order; every chunk has the size given to Load except the last, which
        /// holds the remainder.
        /// </summary>
        IEnumerable<byte[]> ByteChunks { get; }
    }
}
