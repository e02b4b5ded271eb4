/*
 * Adapts the CAN library wrapper to the CANProvider base. open builds a bus identifier from the
 * assembly name, the Peak hardware type and the channel, then opens the library, and starts the
 * base only if that succeeds. The volatile mIsAccessible flag records whether the library opened,
 * and send and onReceive both check it first; close clears it before closing the library.
 */
namespace bravelia.Comm.CAN.Peak
{
    public sealed class PeakCAN : CANProvider
    {
        CANLibWrapper mCANlib;
        private volatile bool mIsAccessible;

        public PeakCAN() : base()
        {
            mCANlib = new CANLibWrapper(mRxEvent);
        }
        public override bool isAvailable()
        {
            // Every call reopens the library with the current mConfig and stores the result in
            // mIsAccessible.
            return mIsAccessible = mCANlib.open(mConfig);
        }
        public override bool open(CANConfiguration config)
        {
            base.open(config);
            PeakHWType hwType = (PeakHWType)config.HardwareType;
            // Channel is zero-based, so Channel 0 gives a suffix of mType followed by "1".
            mConfig.BusId = $"{this.GetType().Assembly.GetName()?.Name}/{hwType}/{mType}{config.Channel + 1}";
            bool available = isAvailable();
            if (available)
                base.start();

            return available;
        }
        public override void close()
        {
            base.stop();
            mIsAccessible = false;
            mCANlib.close();
        }
        public override int send(uint canID, byte[] data, FrameType type = FrameType.Both) // override with specific data definition
        {
            // The send fails with 0 when the library reports fewer bytes than data.Length.
            // Otherwise the sent frame goes to base.hasSent, and its result is returned.
            if (!mIsAccessible || data.Length != mCANlib.send(canID, data, type))
                return 0;

            return base.hasSent(new CANFrame(ref mConfig.BusId, canID, data, true, type));
        }
        public override int onReceive(out CANFrame frame)
        {
            frame = null;
            if (!mIsAccessible || !mCANlib.receive(out frame))
                return -1;

            return 0; // 0 = OK; -1 = ERR;
        }
        public override void Dispose()
        {
            base.Dispose();
            mCANlib.Dispose();
        }
    }
}
