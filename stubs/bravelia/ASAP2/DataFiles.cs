// Stand-in for the third-party bravelia library: memory images (S19 and hex data files) made of memory
// segments, as the DCS's XcpUtilities and EcuCharacteristic use them. Only S-records are read from text.
// Written from those callers only.
using System.Globalization;

namespace bravelia.ASAP2
{
    /// <summary>The A2L memory type of a segment (MEMORY_SEGMENT's MemoryType); the callers tell FLASH from the rest, read as RAM.</summary>
    public enum MEMORYPRG_TYPE { RAM, FLASH }

    public sealed class MemorySegment(long address, uint size, MEMORYPRG_TYPE prgType)
    {
        private byte[] mData = new byte[size];

        public long Address { get; } = address;
        public int Size => mData.Length;
        public MEMORYPRG_TYPE PrgType { get; } = prgType;
        /// <summary>True for an A2L segment of program type DATA (calibration data).</summary>
        public bool IsDataSegment { get; init; }

        internal bool contains(long address, int length = 1) => address >= Address && address + length <= Address + Size;

        /// <summary>Copies data to the given offset from the segment start; what does not fit is dropped.</summary>
        public void setDataBytes(byte[] data, uint offset) =>
            Array.Copy(data, 0, mData, offset, Math.Max(0, Math.Min(data.Length, Size - (long)offset)));

        public byte[] getDataBytes(long address, uint length) => mData.AsSpan((int)(address - Address), (int)length).ToArray();

        internal void append(byte[] data)
        {
            var size = mData.Length;
            Array.Resize(ref mData, size + data.Length);
            data.CopyTo(mData, size);
        }
    }

    public sealed class MemorySegmentList : List<MemorySegment>
    {
        /// <summary>The segment holding the whole range, else the one holding its start (which may be shorter).</summary>
        public MemorySegment? findMemSeg(long address, int length = 1) =>
            Find(x => x.contains(address, length)) ?? Find(x => x.contains(address));
    }

    public interface IDataFile
    {
        MemorySegmentList SegmentList { get; }
        MemorySegment? findMemSeg(long address);
    }

    public abstract class DataFile(MemorySegmentList? segments) : IDataFile, IDisposable
    {
        public MemorySegmentList SegmentList { get; } = segments ?? new MemorySegmentList();

        public MemorySegment? findMemSeg(long address) => SegmentList.findMemSeg(address);

        public void Dispose() => SegmentList.Clear();
    }

    /// <summary>An image that is filled by XCP reads; this stand-in loads no Intel hex text.</summary>
    public sealed class DataFileHex : DataFile
    {
        public DataFileHex(string? fileName, MemorySegmentList segments) : base(segments)
        {
        }
    }

    public sealed class DataFileS19 : DataFile
    {
        /// <summary>The callers pass no file name and load the S-records with load.</summary>
        public DataFileS19(string? fileName, MemorySegmentList? segments) : base(segments)
        {
        }

        /// <summary>
        /// Reads S1/S2/S3 data records into the segments that hold their addresses; data outside them
        /// extends a segment it follows or starts a new one. Throws FormatException on a bad record.
        /// </summary>
        public void load(Stream stream)
        {
            using var reader = new StreamReader(stream, leaveOpen: true);
            for (string? line; (line = reader.ReadLine()?.Trim()) != null;)
            {
                if (line.Length == 0)
                    continue;
                if (line.Length < 4 || line[0] != 'S')
                    throw new FormatException($"Not an S-record: {line}");
                var record = Convert.FromHexString(line.AsSpan(2));
                if (record[0] != record.Length - 1 || record.Aggregate(0, (sum, b) => sum + b) % 256 != 0xFF)
                    throw new FormatException($"Bad S-record length or checksum: {line}");
                var addressLength = line[1] - '0' + 1;
                if (addressLength is < 2 or > 4)
                    continue; // header, count and start-address records
                var address = long.Parse(line.AsSpan(4, addressLength * 2), NumberStyles.HexNumber);
                var data = record[(1 + addressLength)..^1];
                if (SegmentList.findMemSeg(address) is { } segment)
                    segment.setDataBytes(data, (uint)(address - segment.Address));
                else if (SegmentList.Find(x => x.Address + x.Size == address) is { } previous)
                    previous.append(data);
                else
                {
                    var added = new MemorySegment(address, 0, MEMORYPRG_TYPE.FLASH);
                    added.append(data);
                    SegmentList.Add(added);
                }
            }
        }
    }
}
