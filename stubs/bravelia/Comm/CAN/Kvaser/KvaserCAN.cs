// Stand-in for the third-party bravelia library: the Kvaser CAN provider, a wrapper over Kvaser's CANlib
// driver (canlib32.dll) like the Peak and Vector ones, with the members the DCS's CanListener and the XCP
// master call. Written from those callers only.
using System.Runtime.InteropServices;
using bravelia.Helpers;

namespace bravelia.Comm.CAN.Kvaser
{
    public sealed class KvaserCAN : CANProvider
    {
        private readonly CANLibWrapper mCANlib;
        private volatile bool mIsAccessible;

        public KvaserCAN()
        {
            mCANlib = new CANLibWrapper(mRxEvent);
        }

        public override bool isAvailable() => mIsAccessible = mCANlib.open(mConfig);

        public override bool open(CANConfiguration config)
        {
            base.open(config);
            mConfig.BusId = $"{GetType().Assembly.GetName().Name}/Kvaser/{mType}{config.Channel + 1}";
            var available = isAvailable();
            if (available)
                start();
            return available;
        }

        public override void close()
        {
            stop();
            mIsAccessible = false;
            mCANlib.close();
        }

        public override int send(uint canID, byte[] data, FrameType type = FrameType.CC)
        {
            if (!mIsAccessible || !mCANlib.send(canID, data))
                return 0;
            return hasSent(new CANFrame(ref mConfig.BusId, canID, data, true, type));
        }

        public override int onReceive(out CANFrame frame)
        {
            frame = null!;
            return mIsAccessible && mCANlib.receive(out frame) ? 0 : -1;
        }

        public override void Dispose()
        {
            base.Dispose();
            mCANlib.Dispose();
        }
    }

    /// <summary>Opens one CANlib channel (classic CAN) and reads its frames on a background task.</summary>
    internal sealed class CANLibWrapper : DLLWrapper
    {
        private const int OPEN_ACCEPT_VIRTUAL = 0x20, MSG_RTR = 0x01, MSG_STD = 0x02, MSG_EXT = 0x04, MSG_ERROR_FRAME = 0x20;

        /// <summary>CANlib's predefined bus parameters; rates without one are not offered.</summary>
        private static readonly Dictionary<CANBaudrate, int> BusParams = new()
        {
            { CANBaudrate.BR1M, -1 }, { CANBaudrate.BR500k, -2 }, { CANBaudrate.BR250k, -3 }, { CANBaudrate.BR125k, -4 },
            { CANBaudrate.BR100k, -5 }, { CANBaudrate.BR50k, -7 }, { CANBaudrate.BR10k, -9 }
        };

        private delegate void InitializeLibraryFunc();
        private delegate int OpenChannelFunc(int channel, int flags);
        private delegate int SetBusParamsFunc(int handle, CLong freq, uint tseg1, uint tseg2, uint sjw, uint noSamp, uint syncMode);
        private delegate int HandleFunc(int handle);
        private delegate int WriteFunc(int handle, CLong id, byte[] msg, uint dlc, uint flag);
        private delegate int ReadWaitFunc(int handle, out CLong id, byte[] msg, out uint dlc, out uint flag, out CULong time, CULong timeout);

        private readonly OpenChannelFunc mOpenChannel;
        private readonly SetBusParamsFunc mSetBusParams;
        private readonly HandleFunc mBusOn, mBusOff, mClose;
        private readonly WriteFunc mWrite;
        private readonly ReadWaitFunc mReadWait;
        private readonly AutoResetEvent mRxEvent;
        private readonly Queue<CANFrame> mReceiveBuffer = new();
        private CancellationTokenSource? mCancel;
        private CANConfiguration mConfig;
        private int mChannel = -1;

        internal CANLibWrapper(AutoResetEvent rxEvent) : base("canlib32.dll")
        {
            mRxEvent = rxEvent;
            createDelegate<InitializeLibraryFunc>("canInitializeLibrary")!();
            mOpenChannel = createDelegate<OpenChannelFunc>("canOpenChannel")!;
            mSetBusParams = createDelegate<SetBusParamsFunc>("canSetBusParams")!;
            mBusOn = createDelegate<HandleFunc>("canBusOn")!;
            mBusOff = createDelegate<HandleFunc>("canBusOff")!;
            mClose = createDelegate<HandleFunc>("canClose")!;
            mWrite = createDelegate<WriteFunc>("canWrite")!;
            mReadWait = createDelegate<ReadWaitFunc>("canReadWait")!;
        }

        /// <summary>Does nothing if a channel is open; a failing step closes the channel and throws CANConfigException.</summary>
        internal bool open(CANConfiguration config)
        {
            if (mChannel >= 0)
                return true;
            mConfig = config;
            if (!BusParams.TryGetValue(config.Baudrate, out var busParams))
                throw new CANConfigException(config.BusId, $"Kvaser: baudrate {config.GetBitRateStr()} not supported");
            var channel = mOpenChannel(config.Channel, OPEN_ACCEPT_VIRTUAL);
            if (channel < 0)
                throw new CANConfigException(config.BusId, $"Failed to open channel {config.Channel}, result={channel}");
            int result;
            if ((result = mSetBusParams(channel, new CLong(busParams), 0, 0, 0, 0, 0)) < 0 || (result = mBusOn(channel)) < 0)
            {
                mClose(channel);
                throw new CANConfigException(config.BusId, $"Failed to go on bus with {config.GetBitRateStr()}, result={result}");
            }
            mChannel = channel;
            var cancel = mCancel = new CancellationTokenSource();
            Task.Factory.StartNew(() => receiveThread(channel, cancel.Token), TaskCreationOptions.LongRunning);
            return true;
        }

        internal void close()
        {
            if (mChannel < 0)
                return;
            mCancel?.Cancel();
            mBusOff(mChannel);
            mClose(mChannel);
            mChannel = -1;
            lock (mReceiveBuffer)
                mReceiveBuffer.Clear();
        }

        /// <summary>Bit 31 of the ID selects an extended identifier.</summary>
        internal bool send(uint canId, byte[] data)
        {
            var flag = (canId & 0x80000000) != 0 ? MSG_EXT : MSG_STD;
            return mChannel >= 0 && mWrite(mChannel, new CLong((nint)(canId & 0x1FFFFFFF)), data, (uint)data.Length, (uint)flag) >= 0;
        }

        /// <summary>Queues data frames (not remote or error frames) and signals the provider once per batch.</summary>
        private void receiveThread(int channel, CancellationToken cancel)
        {
            var msg = new byte[64];
            while (!cancel.IsCancellationRequested)
            {
                var n = 0;
                while (mReadWait(channel, out var id, msg, out var dlc, out var flag, out _, new CULong(n == 0 ? 100u : 0u)) >= 0)
                {
                    if ((flag & (MSG_RTR | MSG_ERROR_FRAME)) != 0 || dlc == 0)
                        continue;
                    var canId = (uint)id.Value | ((flag & MSG_EXT) != 0 ? 0x80000000 : 0);
                    lock (mReceiveBuffer)
                        mReceiveBuffer.Enqueue(new CANFrame(ref mConfig.BusId, canId, msg, (byte)Math.Min(dlc, 8u), false, FrameType.CC));
                    n++;
                }
                if (n > 0)
                    mRxEvent.Set();
            }
        }

        internal bool receive(out CANFrame frame)
        {
            lock (mReceiveBuffer)
                return mReceiveBuffer.TryDequeue(out frame!);
        }

        public override void Dispose()
        {
            close();
            base.Dispose();
        }
    }
}
