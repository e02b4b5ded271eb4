// Stand-in for the third-party bravelia library: the ASAP2 (A2L) model, holding only what the DCS's
// XcpUtilities, EcuCharacteristic and EcuCharacteristicService read. Written from those callers only.
namespace bravelia.ASAP2
{
    public enum A2LType { PROJECT, MODULE, CHARACTERISTIC, XCP_ON_CAN, PROTOCOL_LAYER, DAQ, PGM, SECTOR }

    /// <summary>The characteristic kinds this stand-in reads; others (CURVE, MAP, ...) are left out when parsing.</summary>
    public enum CHAR_TYPE { VAL, VALBLK, ASCII }

    public abstract class A2LNODE(A2LType type)
    {
        internal readonly List<A2LNODE> Childs = new();

        public string Name { get; internal set; } = string.Empty;
        public A2LType Type { get; } = type;
        public A2LNODE? Parent { get; internal set; }

        internal T add<T>(T child) where T : A2LNODE
        {
            child.Parent = this;
            Childs.Add(child);
            return child;
        }

        /// <summary>The first child of type T; the callers search one level only (recursive false).</summary>
        public T? getNode<T>(bool recursive) where T : A2LNODE => Childs.OfType<T>().FirstOrDefault();

        public T? getParent<T>() where T : A2LNODE => Parent as T ?? Parent?.getParent<T>();
    }

    public sealed class A2LPROJECT() : A2LNODE(A2LType.PROJECT)
    {
        /// <summary>The characteristics of all modules by name.</summary>
        public Dictionary<string, A2LRECORD_LAYOUT_REF> CharDict { get; } = new();
    }

    public sealed class A2LMODULE() : A2LNODE(A2LType.MODULE)
    {
        internal readonly List<(long Address, uint Size, MEMORYPRG_TYPE MemoryType, bool IsData)> Segments = new();

        /// <summary>The XCP transport layers of the module's IF_DATA XCP (CAN only here).</summary>
        public IEnumerable<A2LNODE> getXCPInterfaces() => Childs.OfType<XCP.A2LXCP_ON_CAN>();

        /// <summary>Empty segments as MOD_PAR's MEMORY_SEGMENTs describe them, all of them (the callers pass dataOnly false).</summary>
        public MemorySegmentList createInitialMemorySegments(bool dataOnly)
        {
            var list = new MemorySegmentList();
            foreach (var s in Segments)
                list.Add(new MemorySegment(s.Address, s.Size, s.MemoryType) { IsDataSegment = s.IsData });
            return list;
        }
    }

    public abstract class A2LADDRESS(A2LType type) : A2LNODE(type)
    {
        public uint Address { get; internal set; }
        /// <summary>The A2L long identifier.</summary>
        public string Description { get; internal set; } = string.Empty;
    }

    public abstract class A2LRECORD_LAYOUT_REF(A2LType type) : A2LADDRESS(type)
    {
        public CHAR_TYPE CharType { get; internal set; }
        /// <summary>EXTENDED_LIMITS where given, else the limits.</summary>
        public double LowerLimitEx { get; internal set; }
        public double UpperLimitEx { get; internal set; }
        public bool ReadOnly { get; internal set; }

        /// <summary>FNC_VALUES data type of the record layout (UBYTE, SWORD, FLOAT32_IEEE, ...).</summary>
        internal string DataType = "UBYTE";
        internal int Count = 1;
        internal bool BigEndian;
        internal string Unit = string.Empty;
        /// <summary>Linear conversion: phys = (raw * F - C) / B, raw = (B * phys + C) / F.</summary>
        internal double B = 1, C, F = 1;

        internal int ElementSize => DataType switch
        {
            "UBYTE" or "SBYTE" => 1,
            "UWORD" or "SWORD" => 2,
            "A_UINT64" or "A_INT64" or "FLOAT64_IEEE" => 8,
            _ => 4
        };

        public int getSize() => ElementSize * Count;
    }

    public sealed class A2LCHARACTERISTIC() : A2LRECORD_LAYOUT_REF(A2LType.CHARACTERISTIC);
}
