using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace caldatix.Common.Utilities.File
{
    /// <summary>
    /// Reads the whole file into memory; each Load replaces the chunks of the previous one.
    /// </summary>
    public class FileLoader : IFileLoader
    {
        private byte[][] _chunks = [];

        public async Task Load(string path, int chunkSize)
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(path);
            _chunks = bytes.Chunk(chunkSize).ToArray();
        }

        public int ChunkCount => _chunks.Length;

        public IEnumerable<byte[]> ByteChunks => _chunks;
    }
}
