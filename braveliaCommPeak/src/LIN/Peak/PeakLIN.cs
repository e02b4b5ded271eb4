/*
 * Adapts the LIN wrapper to the LINProvider base, in the same pattern as the CAN provider. open
 * builds the bus identifier, opens the wrapper and starts the base only on success. The wrapper
 * throws CANConfigException on native failures, so errors surface as exceptions from open rather
 * than as false. send rejects payloads longer than the configured DLC and passes the configured
 * checksum type down to the wrapper.
 */
using bravelia.Comm.CAN.Peak;

namespace bravelia.Comm.LIN.Peak
{
    public sealed class PeakLIN : LINProvider
    {
        LINLibWrapper mLINlib;
        private volatile bool mIsAccessible;

        public PeakLIN() : base()
        {
            mLINlib = new LINLibWrapper();
        }
        public override bool isAvailable()
        {
            // The wrapper's open either returns true or throws, so mIsAccessible is set only on
            // success.
            return mIsAccessible = mLINlib.open(mConfig);
        }
        public override bool open(LINConfiguration config)
        {
            base.open(config);
            PeakHWType hwType = (PeakHWType)config.HardwareType;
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
            mLINlib.close();
        }
        public override int send(byte id, byte[] data) // override with specific data definition
        {
            if (!mIsAccessible)
                return 0;

            // With a DLC of 8, a 9-byte array throws here, while an 8-byte array is passed on. The
            // wrapper returns the byte count, or 0 on failure.
            if (data.Length > mConfig.DLC)
            {
                throw new System.Exception($"Data to long ({data.Length}, maximum DLC is {mConfig.DLC})");
            }

            return mLINlib.send(id, data, mConfig.ChecksumType);
        }
        public override int onReceive(out LINFrame frame)
        {
            frame = null;
            // Returns -1 while not accessible, or when the wrapper reports no hardware connected.
            if (!mIsAccessible || !mLINlib.receive(out frame))
                return -1;

            return 0; // 0 = OK; -1 = ERR;
        }
        public override void Dispose()
        {
            base.Dispose();
            mLINlib.Dispose();
        }
    }
}
