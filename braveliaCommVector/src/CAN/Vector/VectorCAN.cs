/*
 * Adapts a CAN channel reached through CANLibWrapper to the CANProvider contract. open stores the
 * configuration, builds the bus identifier, and opens the library channel through isAvailable. It
 * starts the base provider only when that succeeds. close stops the base first, then clears
 * mIsAccessible and closes the library; send and onReceive check mIsAccessible before each library
 * call.
 */
using static bravelia.Comm.Vector.LibWrapper;

namespace bravelia.Comm.CAN.Vector
{
    public sealed class VectorCAN : CANProvider
    {
        private CANLibWrapper mCANlib;
        private volatile bool mIsAccessible;

        public VectorCAN() : base()
        {
            mCANlib = new CANLibWrapper(mRxEvent);
        }

        public override bool isAvailable()
        {
            mIsAccessible = mCANlib.open(mConfig);
            return mIsAccessible;
        }

        public override bool open(CANConfiguration config)
        {
            base.open(config);
            mConfig = config;
            Comm.Vector.HWType hwType = (Comm.Vector.HWType)(byte)mConfig.HardwareType;
            // The channel is shown 1-based: Channel 0 ends the identifier with the provider type
            // followed by 1.
            mConfig.BusId = $"{GetType().Assembly.GetName()?.Name}/{hwType}/{mType}{(mConfig.Channel + 1)}";
            var available = isAvailable();
            if (available) base.start();
            return available;
        }

        public override void close()
        {
            base.stop();
            mIsAccessible = false;
            mCANlib.close();
        }

        public override int send(uint canID, byte[] data, FrameType type = FrameType.DATA_FRAME | FrameType.SHORT_IDENTIFIER_FRAME)
        {
            // A short write counts as failure: the frame reaches hasSent only when the library
            // reports every byte of data as sent.
            if (!mIsAccessible || data.Length != mCANlib.send(canID, data, type)) return 0;
            return base.hasSent( new CANFrame(ref mConfig.BusId, canID, data, true, type) );
        }

        public override int onReceive(out CANFrame frame)
        {
            frame = null!;
            if (!mIsAccessible || !mCANlib.receive(out frame)) return -1;
            return 0;
        }
        public override void Dispose()
        {
            base.Dispose();
            mCANlib.Dispose();
        }
    }
}
