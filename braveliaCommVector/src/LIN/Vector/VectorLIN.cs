/*
 * Exposes a Vector LIN channel through the LINProvider API by delegating to LINLibWrapper. open()
 * builds the bus ID, opens the wrapper and starts the provider. send() checks the data length
 * against the configured DLC, and onReceive() polls the wrapper's frame queue. The mIsAccessible
 * flag gates both send and receive.
 */
using bravelia.Comm.Vector;
using System;

namespace bravelia.Comm.LIN.Vector
{
#nullable enable
    public sealed class VectorLIN : LINProvider
    {
        /// <summary>
        /// This flag is volatile because it is read by send and onReceive while open and close
        /// change it.
        /// </summary>
        private volatile bool mIsAccessible;
        private LINLibWrapper mLINlib = new LINLibWrapper();


        public VectorLIN() { }

        /// <summary>
        /// Checksum6B maps to the classic calculation and Checksum8B maps to the enhanced one. Any
        /// other value throws.
        /// </summary>
        private static LINLibWrapper.ChecksumType toChecksumType(ChecksumType type) => type switch
        {
            ChecksumType.Checksum6B => LINLibWrapper.ChecksumType.CALC_CHECKSUM,
            ChecksumType.Checksum8B => LINLibWrapper.ChecksumType.CALC_CHECKSUM_ENHANCED,
            _ => throw new NotSupportedException(type.ToString())
        };

        /// <summary>
        /// This opens the wrapper with the stored config rather than only probing it. The wrapper
        /// returns true at once if it is already open.
        /// </summary>
        public override bool isAvailable()
        {
            mIsAccessible = mLINlib.open(mConfig!);
            return mIsAccessible;
        }

        public override bool open(LINConfiguration config)
        {
            base.open(config);
            // The bus ID uses the channel index plus one, so channel 0 appears with suffix 1.
            mConfig.BusId = $"{GetType().Assembly.GetName()?.Name}/{(HWType)config.HardwareType}/{mType}{config.Channel+1}";
            bool available = isAvailable();
            if (available) start();
            return available;
        }

        public override void close()
        {
            stop();
            mIsAccessible = false;
            mLINlib.close();
        }

        /// <summary>Send data</summary>
        /// <param name="id">Specifies the id</param>
        /// <param name="data">Data buffer</param>
        /// <returns>Number of sent frames</returns>
        public override int send(byte id, byte[] data)
        {            
            if (!mIsAccessible)
                return 0;
            // For example, with DLC 4, five bytes of data throw, while four or fewer are sent.
            if (data.Length > mConfig.DLC)
                throw new Exception($"Data to long ({data.Length}, maximum DLC is {mConfig.DLC})");

            return mLINlib.send(mConfig.MasterID, id, data, toChecksumType(mConfig.ChecksumType));
        }


        /// <summary>Receive data</summary>
        /// <param name="frame">Received frame</param>
        /// <returns>0 = OK, -1 = no data</returns>
        public override int onReceive(out LINFrame frame)
        {
            frame = null;
            // The method returns -1 both when the channel is closed and when no frame is waiting.
            if (!mIsAccessible || !mLINlib.receive(out frame))
                return -1;
            else
                return 0;
        }

        public override void Dispose()
        {
            base.Dispose();
            mLINlib.Dispose();
        }
    }
}
