// Stand-in for the third-party bravelia library: the CAN provider base (ICANProvider, CANProvider) with its
// receive loop and client callbacks. Written from the callers in the Peak and Vector providers and the DCS only.
namespace bravelia.Comm.CAN
{
    public interface ICANProvider : IDisposable
    {
        bool isAvailable();
        bool open(CANConfiguration config);
        void close();
        int send(uint canID, byte[] data, FrameType type = FrameType.CC);
        void registerClient(EventHandler<CANEventArgs> client);
        void unregisterClient(EventHandler<CANEventArgs> client);
    }

    public class CANEventArgs(CANFrame frame) : EventArgs
    {
        public CANFrame Frame { get; } = frame;
    }

    public class CANConfigException(string busId, string message) : Exception(message)
    {
        public string BusId { get; } = busId;
    }

    /// <summary>
    /// A derived provider sets mRxEvent when its driver has queued frames; the receive loop started by
    /// start() then drains onReceive until it returns -1 and hands every frame to the registered clients.
    /// </summary>
    public abstract class CANProvider : ICANProvider
    {
        private static readonly byte[] DlcLengths = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64 };

        protected readonly AutoResetEvent mRxEvent = new(false);
        protected CANConfiguration mConfig;
        protected string mType = "CAN";
        private EventHandler<CANEventArgs>? mClients;
        private readonly object mLock = new();
        private Thread? mLoop;
        private ManualResetEvent? mStopEvent;

        public abstract bool isAvailable();
        public abstract void close();
        public abstract int send(uint canID, byte[] data, FrameType type = FrameType.CC);
        /// <summary>0 with a frame, -1 when none is queued.</summary>
        public abstract int onReceive(out CANFrame frame);

        public virtual bool open(CANConfiguration config)
        {
            mConfig = config;
            return true;
        }

        public void registerClient(EventHandler<CANEventArgs> client)
        {
            lock (mLock) mClients += client;
        }

        public void unregisterClient(EventHandler<CANEventArgs> client)
        {
            lock (mLock) mClients -= client;
        }

        /// <summary>Reports a sent frame to the clients and returns its length.</summary>
        protected int hasSent(CANFrame frame)
        {
            raise(frame);
            return frame.Data.Length;
        }

        protected void start()
        {
            lock (mLock)
            {
                if (mLoop != null)
                    return;
                var stopEvent = mStopEvent = new ManualResetEvent(false);
                mLoop = new Thread(() => receiveLoop(stopEvent)) { IsBackground = true, Name = mConfig?.BusId };
                mLoop.Start();
            }
        }

        protected void stop()
        {
            Thread? loop;
            ManualResetEvent? stopEvent;
            lock (mLock)
            {
                (loop, stopEvent, mLoop, mStopEvent) = (mLoop, mStopEvent, null, null);
            }
            stopEvent?.Set();
            if (loop != null && loop != Thread.CurrentThread)
                loop.Join();
            stopEvent?.Dispose();
        }

        private void receiveLoop(WaitHandle stopEvent)
        {
            var handles = new[] { stopEvent, mRxEvent };
            while (WaitHandle.WaitAny(handles) == 1)
                while (onReceive(out var frame) == 0)
                    if (frame != null)
                        raise(frame);
        }

        private void raise(CANFrame frame)
        {
            var clients = mClients;
            if (clients == null)
                return;
            // One failing client must neither stop the loop nor keep the frame from the others.
            foreach (EventHandler<CANEventArgs> client in clients.GetInvocationList())
                try { client(this, new CANEventArgs(frame)); } catch { }
        }

        public virtual void Dispose()
        {
            stop();
            mRxEvent.Dispose();
        }

        /// <summary>Packs up to 8 bytes into one value in memory order, as the drivers' message structs hold them.</summary>
        public static ulong getDataFromArray(byte[] data)
        {
            var bytes = new byte[8];
            Array.Copy(data, bytes, Math.Min(8, data.Length));
            return BitConverter.ToUInt64(bytes);
        }

        /// <summary>CAN FD data length code: the smallest code whose length holds the given byte count.</summary>
        public static byte lengthToDLC(int length)
        {
            byte dlc = 0;
            while (dlc < 15 && DlcLengths[dlc] < length)
                dlc++;
            return dlc;
        }

        public static byte dlcToLength(byte dlc) => DlcLengths[Math.Min(dlc, (byte)15)];
    }
}
