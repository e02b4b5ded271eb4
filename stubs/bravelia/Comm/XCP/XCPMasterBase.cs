// Stand-in for the third-party bravelia library: the XCP master's commands (ASAM XCP protocol layer) for
// the calls the DCS makes: connect, comm mode info, get ID, seed and key unlock, upload, download, program
// and program reset. Written from the DCS's callers only.
using System.Buffers.Binary;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    /// <summary>An XCP negative response code, OK (= ACK, the positive response), or a transport error from 0x101 on.</summary>
    public enum CmdResult
    {
        ERR_GENERIC = 0x31,
        OK = 0xFF,
        ACK = OK,
        ERR_TIMEOUT = 0x101,
        ERR_SEND = 0x102
    }

    public enum ConnectMode : byte { Normal = 0, UserDefined = 1 }

    /// <summary>Manual: the session starts only on Connect.</summary>
    public enum ConnectBehaviourType { Manual }

    public enum GetIDType : byte { ASCIIText = 0 }

    /// <summary>XCP resource bits: CAL/PAG 0x01, DAQ 0x04, PGM 0x10.</summary>
    [Flags]
    public enum ResourceType : byte
    {
        Calibration_Paging_DAQ = 0x05,
        PGM = 0x10,
        Flash_ProgramMode_Function = 0x15
    }

    public sealed class RespGetStatus
    {
        public ResourceType ResourceProtectionState { get; set; }
    }

    /// <summary>The callers read nothing of the answer.</summary>
    public sealed class RespGetCommModeInfo;

    public abstract class XCPMasterBase(A2LXCP_PROTOCOL_LAYER protocol) : CommMaster
    {
        private int mMaxCto = protocol.MaxCTO > 0 ? protocol.MaxCTO : 8;
        private bool mBigEndian;
        protected bool mConnected;

        /// <summary>The callers set it; this stand-in's Connect makes no default requests either way.</summary>
        public bool PreventDefaultRequests { get; set; }

        /// <summary>Sends one command packet and returns the response packet (PID 0xFF or 0xFE), or a transport error.</summary>
        protected abstract CmdResult transfer(byte[] packet, int timeout, out byte[] response);

        private int T(int index) => protocol.Timings[index];

        private CmdResult command(out byte[] response, int timeout, params byte[] packet)
        {
            var result = transfer(packet, timeout, out response);
            if (result == CmdResult.OK && response[0] == 0xFE)
                return response.Length > 1 ? (CmdResult)response[1] : CmdResult.ERR_GENERIC;
            return result;
        }

        private byte[] dword(uint value)
        {
            var bytes = new byte[4];
            if (mBigEndian) BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            return bytes;
        }

        public CmdResult Connect(ConnectMode mode, out byte[] response)
        {
            var result = command(out response, T(0), 0xFF, (byte)mode);
            if (result != CmdResult.OK || response.Length < 4)
                return result == CmdResult.OK ? CmdResult.ERR_GENERIC : result;
            mConnected = true;
            mBigEndian = (response[2] & 0x01) != 0;
            mMaxCto = response[3];
            return result;
        }

        public override bool Disconnect(int timeout = -1)
        {
            var result = command(out _, timeout < 0 ? T(0) : timeout, 0xFE);
            mConnected = false;
            return result == CmdResult.OK;
        }

        public CmdResult GetCommModeInfo(out RespGetCommModeInfo info)
        {
            info = new RespGetCommModeInfo();
            return command(out _, T(0), 0xFB);
        }

        /// <summary>PROGRAM_RESET; a slave that resets without answering counts as done.</summary>
        public CmdResult ProgramReset()
        {
            var result = command(out _, T(0), 0xCF);
            if (result is CmdResult.OK or CmdResult.ERR_TIMEOUT)
                mConnected = false;
            return result == CmdResult.ERR_TIMEOUT ? CmdResult.OK : result;
        }

        /// <summary>GET_ID; the identification comes in the response or is uploaded from where the slave set the MTA.</summary>
        public bool getID(GetIDType type, out byte[] id)
        {
            id = Array.Empty<byte>();
            if (command(out var r, T(0), 0xFA, (byte)type) != CmdResult.OK || r.Length < 8)
                return false;
            var length = (int)(mBigEndian ? BinaryPrimitives.ReadUInt32BigEndian(r.AsSpan(4)) : BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(4)));
            if ((r[1] & 0x01) != 0)
            {
                id = r.Skip(8).Take(length).ToArray();
                return id.Length == length;
            }
            return length > 0 && upload(length, out id);
        }

        /// <summary>GET_SEED and UNLOCK for each resource bit that is both requested and protected in status.</summary>
        public CmdResult unlockECU(RespGetStatus status, NativeSKDLL seedKey, ResourceType resource)
        {
            foreach (byte bit in new byte[] { 0x01, 0x04, 0x10 })
            {
                if (((byte)resource & (byte)status.ResourceProtectionState & bit) == 0)
                    continue;
                var result = command(out var r, T(0), 0xF8, 0, bit);
                if (result != CmdResult.OK)
                    return result;
                var length = r[1];
                var seed = r.Skip(2).Take(length).ToList();
                while (seed.Count < length)
                {
                    if ((result = command(out r, T(0), 0xF8, 1, bit)) != CmdResult.OK)
                        return result;
                    seed.AddRange(r.Skip(2).Take(length - seed.Count));
                }
                if (length == 0)
                    continue; // not protected
                if (!seedKey.computeKey(bit, seed.ToArray(), out var key))
                    return CmdResult.ERR_GENERIC;
                for (var sent = 0; sent < key.Length;)
                {
                    var n = Math.Min(key.Length - sent, mMaxCto - 2);
                    if ((result = command(out _, T(0), [0xF7, (byte)(key.Length - sent), .. key.AsSpan(sent, n)])) != CmdResult.OK)
                        return result;
                    sent += n;
                }
            }
            return CmdResult.OK;
        }

        private bool setMta(byte ext, uint addr) => command(out _, T(0), [0xF6, 0, 0, ext, .. dword(addr)]) == CmdResult.OK;

        private bool upload(int size, out byte[] data)
        {
            var bytes = new List<byte>(size);
            data = Array.Empty<byte>();
            while (bytes.Count < size)
            {
                var n = Math.Min(size - bytes.Count, mMaxCto - 1);
                if (command(out var r, T(0), 0xF5, (byte)n) != CmdResult.OK || r.Length < n + 1)
                    return false;
                bytes.AddRange(r.Skip(1).Take(n));
            }
            data = bytes.ToArray();
            return true;
        }

        public override bool readSync(int size, byte ext, uint addr, out byte[] data)
        {
            data = Array.Empty<byte>();
            return setMta(ext, addr) && upload(size, out data);
        }

        protected override bool writeSync(byte ext, uint addr, byte[] data) =>
            setMta(ext, addr) && sendPackets(0xF0, T(0), mMaxCto, data);

        /// <summary>DOWNLOAD or PROGRAM packets of up to maxCto - 2 bytes; after gets the count done and may stop (false).</summary>
        private bool sendPackets(byte pid, int timeout, int maxCto, byte[] data, Func<int, bool>? after = null)
        {
            for (var done = 0; done < data.Length;)
            {
                var n = Math.Min(data.Length - done, maxCto - 2);
                if (command(out _, timeout, [pid, (byte)n, .. data.AsSpan(done, n)]) != CmdResult.OK)
                    return false;
                done += n;
                if (after != null && !after(done))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// PROGRAM_START, PROGRAM_CLEAR of the range, PROGRAM in packets and a closing empty PROGRAM. Progress
        /// is reported after each packet; a handler that sets Cancel stops it (false).
        /// </summary>
        public bool programSync(byte ext, uint addr, byte[] data, EventHandler<ProgressArgs>? progress)
        {
            if (command(out var r, T(2), 0xD2) != CmdResult.OK)
                return false;
            var maxCto = r.Length > 3 && r[3] > 0 ? r[3] : mMaxCto;
            bool report(int done)
            {
                var args = new ProgressArgs(done * 100 / data.Length);
                progress?.Invoke(this, args);
                return !args.Cancel;
            }
            if (!setMta(ext, addr) || command(out _, T(3), [0xD1, 0, 0, 0, .. dword((uint)data.Length)]) != CmdResult.OK ||
                !setMta(ext, addr) || !sendPackets(0xD0, T(4), maxCto, data, report))
                return false;
            return command(out _, T(4), 0xD0, 0) == CmdResult.OK;
        }
    }
}
