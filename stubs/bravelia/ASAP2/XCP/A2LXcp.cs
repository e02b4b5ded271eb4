// Stand-in for the third-party bravelia library: the A2L IF_DATA XCP blocks (PROTOCOL_LAYER, DAQ, PGM with
// its SECTORs, XCP_ON_CAN) as the DCS's XcpUtilities and EcuDiscover read them. Written from those callers only.
namespace bravelia.ASAP2.XCP
{
    public enum XCP_BLOCK_MODE { INTERLEAVED = 1 }

    public sealed class XCPCommModes
    {
        public XCP_BLOCK_MODE CommMode { get; set; }
        public byte MaxBS { get; set; }
    }

    public sealed class A2LXCP_PROTOCOL_LAYER() : A2LNODE(A2LType.PROTOCOL_LAYER)
    {
        /// <summary>T1 to T7 in ms.</summary>
        public ushort[] Timings { get; set; } = new ushort[7];
        public byte MaxCTO { get; set; }
        public ushort MaxDTO { get; set; }
        public List<string> OptionalCmds { get; } = new();
        public XCPCommModes? CommModesSupported { get; set; }
    }

    public sealed class A2LXCP_DAQ() : A2LNODE(A2LType.DAQ);

    public sealed class A2LXCP_PGM() : A2LNODE(A2LType.PGM);

    public sealed class A2LXCP_SECTOR() : A2LNODE(A2LType.SECTOR)
    {
        public uint Address { get; internal set; }
        public uint Length { get; internal set; }
    }

    public sealed class A2LXCP_ON_CAN() : A2LNODE(A2LType.XCP_ON_CAN)
    {
        /// <summary>Copies the IDs of another transport layer (the callers read no settings from the copy).</summary>
        public A2LXCP_ON_CAN(A2LXCP_ON_CAN other) : this() =>
            (CANIDCmd, CANIDResp, CANIDBroadcast) = (other.CANIDCmd, other.CANIDResp, other.CANIDBroadcast);

        /// <summary>CAN_ID_MASTER; bit 31 set for an extended identifier, as in all CAN IDs here.</summary>
        public uint CANIDCmd { get; set; }
        /// <summary>CAN_ID_SLAVE.</summary>
        public uint CANIDResp { get; set; }
        public uint CANIDBroadcast { get; set; }

        /// <summary>
        /// The blocks inside this XCP_ON_CAN, else those of the enclosing IF_DATA XCP. Checksum and paging
        /// are not read by this stand-in and come back null.
        /// </summary>
        public void getSettings(out A2LXCP_PROTOCOL_LAYER protocol, out A2LNODE? checksum, out A2LNODE? paging,
            out A2LXCP_DAQ? daq, out A2LXCP_PGM? pgm)
        {
            T? find<T>() where T : A2LNODE => getNode<T>(false) ?? Parent?.getNode<T>(false);
            protocol = find<A2LXCP_PROTOCOL_LAYER>() ?? new A2LXCP_PROTOCOL_LAYER();
            (checksum, paging, daq, pgm) = (null, null, find<A2LXCP_DAQ>(), find<A2LXCP_PGM>());
        }
    }
}
