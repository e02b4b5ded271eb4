// Stand-in for the third-party bravelia library: the XCP master on CAN (ASAM XCP on CAN transport layer)
// over an ICANProvider, with the GET_SLAVE_ID broadcast. Written from the DCS's callers only.
using System.Collections.Concurrent;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// Commands go out on the media's CANIDCmd, responses are taken from CANIDResp. DAQ, checksum, paging,
    /// PGM and seed-key settings are accepted but not used by this stand-in.
    /// </summary>
    public sealed class XCPMaster : XCPMasterBase, IDisposable
    {
        private readonly ICANProvider mProvider;
        private readonly A2LXCP_ON_CAN mMedia;
        private readonly BlockingCollection<CANFrame> mFrames = new();
        private volatile bool mTakeAll;

        public XCPMaster(ConnectBehaviourType behaviour, ICANProvider provider, A2LXCP_ON_CAN media,
            A2LXCP_PROTOCOL_LAYER protocol, A2LXCP_DAQ? daq = null, A2LNODE? checksum = null, A2LNODE? paging = null,
            A2LXCP_PGM? pgm = null, NativeSKDLL? seedKey = null) : base(protocol)
        {
            mProvider = provider;
            mMedia = media;
            provider.registerClient(onFrame);
        }

        private void onFrame(object? sender, CANEventArgs e)
        {
            if (!e.Frame.IsTx && e.Frame.Data.Length > 0 && (mTakeAll || e.Frame.ID == mMedia.CANIDResp))
                mFrames.Add(e.Frame);
        }

        private IEnumerable<CANFrame> receive(int timeout)
        {
            var end = Environment.TickCount64 + timeout;
            for (long left; (left = end - Environment.TickCount64) > 0;)
                if (mFrames.TryTake(out var frame, (int)left))
                    yield return frame;
        }

        private bool send(ICANProvider provider, uint id, byte[] packet)
        {
            while (mFrames.TryTake(out _))
            {
            }
            return provider.send(id, packet, FrameType.CC) == packet.Length;
        }

        protected override CmdResult transfer(byte[] packet, int timeout, out byte[] response)
        {
            response = Array.Empty<byte>();
            if (!send(mProvider, mMedia.CANIDCmd, packet))
                return CmdResult.ERR_SEND;
            var frame = receive(timeout).FirstOrDefault(x => x.Data[0] >= 0xFE);
            if (frame == null)
                return CmdResult.ERR_TIMEOUT;
            response = frame.Data;
            return CmdResult.OK;
        }

        /// <summary>
        /// Broadcasts GET_SLAVE_ID on CANIDBroadcast and collects, for timeout ms, each answering slave's
        /// (command ID, response ID). ACK if any slave answered.
        /// </summary>
        public CmdResult getSlaveIDs(ICANProvider provider, out IEnumerable<Tuple<uint, uint>> ids, ushort timeout)
        {
            var found = new List<Tuple<uint, uint>>();
            ids = found;
            mTakeAll = true;
            try
            {
                if (!send(provider, mMedia.CANIDBroadcast, [0xF2, 0xFF, (byte)'X', (byte)'C', (byte)'P', 0]))
                    return CmdResult.ERR_SEND;
                foreach (var frame in receive(timeout))
                {
                    var d = frame.Data;
                    if (d.Length >= 8 && d[0] == 0xFF && d[1] == 'X' && d[2] == 'C' && d[3] == 'P' &&
                        BitConverter.ToUInt32(d, 4) is var cmdId && found.All(x => x.Item1 != cmdId))
                        found.Add(Tuple.Create(cmdId, frame.ID));
                }
            }
            finally
            {
                mTakeAll = false;
            }
            return found.Count > 0 ? CmdResult.ACK : CmdResult.ERR_TIMEOUT;
        }

        /// <summary>Disconnects an open session and stops listening on the provider.</summary>
        public void Dispose()
        {
            if (mConnected)
                Disconnect();
            mProvider.unregisterClient(onFrame);
            mFrames.Dispose();
        }
    }
}
