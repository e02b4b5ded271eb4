/*
 * Drives one CAN or CAN FD port through a native driver library. The constructor binds the library
 * exports and collects the CAN-bus channels. open configures bit timing and activates the port,
 * and send transmits single frames. A background receive thread drains driver events into a locked
 * queue that receive pops. The mIfVersion value chooses between the V4 path, which uses the FD
 * structs CANTxEvt and CANRxEvt, and the V3 path, which uses CANMsg; send and the receive thread
 * share mTxEvent, which a transmit confirmation sets and send waits on when TxTimeout is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using bravelia.Comm.Vector;
using bravelia.Helpers;
using static bravelia.Comm.Vector.LibWrapper;

namespace bravelia.Comm.CAN.Vector
{
    internal sealed class CANLibWrapper : LibWrapper
    {
        #region DLL Functions
        /// <summary>
        /// Bound in the constructor from named library exports. CanReceive, TransmitEx and
        /// FdSetConfiguration stay null when the library lacks the FD export, so only the V4 path
        /// calls them.
        /// </summary>
        private delegate Status CanReceiveFunc(int portHandle, ref CANRxEvt CanEvent);
        private readonly CanReceiveFunc CanReceive;

        /// <summary>
        /// V3 calls whose uint counts are passed by ref and read back by the caller after the call.
        /// </summary>
        private delegate Status ReceiveFunc(int portHandle, ref uint EventCount, ref CANMsg canEvent);
        private readonly ReceiveFunc Receive;

        private delegate Status TransmitFunc(int portHandle, ulong accessMask, ref uint messageCount, ref CANMsg canEvent);
        private readonly TransmitFunc Transmit;

        private delegate Status TransmitExFunc(int portHandle, ulong accessMask, uint msgCnt, ref uint msgCntSent, CANTxEvt[] canEvents);
        private readonly TransmitExFunc TransmitEx;

        private delegate Status SetChannelBitrateFunc(int portHandle, ulong accessMask, CANBaudrate bitrate);
        private readonly SetChannelBitrateFunc SetChannelBitrate;

        private delegate Status FdSetConfigurationFunc(int portHandle, ulong accessMask, ref CANFdConf fdConfig);
        private readonly FdSetConfigurationFunc FdSetConfiguration;

        private delegate Status CanSetReceiveModeFunc(int portHandle, byte errorFrame, byte chipState);
        private readonly CanSetReceiveModeFunc CanSetReceiveMode;
        #endregion
        #region Structs
        /// <summary>
        /// Bits of CANRxEvt.Flags; the receive thread reads only EDL and BRS to build the frame
        /// type.
        /// </summary>
        [Flags]
        private enum FDRxFlags : uint
        {
            EDL = 0x1,
            BRS = 0x2,
            ESI = 0x4,
            RTR = 0x00000010,
            EF = 0x200,
            ARB_LOST = 0x0400,
            WAKEUP = 0x2000,
            TE = 0x4000
        }

        /// <summary>
        /// Values of CANRxEvt.Tag on received events and of CANTxEvt's tag on sent ones; the
        /// receive thread acts on RX_OK and TX_OK only.
        /// </summary>
        private enum FDEventTag : ushort
        {
            RX_OK = 0x0400,
            RX_ERROR = 0x0401,
            TX_ERROR = 0x0402,
            TX_REQUEST = 0x0403,
            TX_OK = 0x0404,
            CHIP_STATE = 0x0409,
            TX_MSG = 0x0440
        }

        /// <summary>
        /// Pack = 1 makes this struct's memory match the driver's event byte for byte, so every
        /// field, reserved ones included, must keep its order and size. Data is always marshalled
        /// as 64 bytes, and getLength gives how many of them are valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CANRxEvt
        {
            public uint Size;
            public FDEventTag Tag;
            ushort channelIndex;
            uint userHandle;
            ushort flagsChip;
            ushort res0;
            ulong res1;
            public ulong TimeStamp;
            public uint Id;
            public FDRxFlags Flags;
            uint crc;
            ulong res2;
            uint res3;
            ushort TotalBitCnt;
            byte DLC;
            byte res6;
            uint res5;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Data;

            public byte getLength() => CANProvider.dlcToLength(DLC);
        }

        /// <summary>
        /// Bits of CANMsg.CANflags; V3 reception queues a frame only when none are set and treats
        /// TX_COMPLETED as a send confirmation.
        /// </summary>
        [Flags]
        private enum CANMsgMode : ushort
        {
            UNKNOWN = 0x0000,
            ERROR_FRAME = 0x0001,
            OVERRUN = 0x0002,
            NERR = 0x0004,
            WAKEUP = 0x0008,
            REMOTE_FRAME = 0x0010,
            TX_COMPLETED = 0x0040,
            TX_REQUEST = 0x0080,
            SRR_BIT_DOM = 0x0200
        }

        private enum EventTag : byte
        {
            RECEIVE_MSG = 0x0001,
            CHIP_STATE = 0x0004,
            TRANSCEIVER_INFO = 0x0006,
            TIMER_EVENT = 0x0008,
            TRANSMIT_MSG = 0x000A,
            SYNC_PULSE = 0x000B,
            APPLICATION_NOTIFICATION = 0x000F
        }

        /// <summary>
        /// Packed V3 event used both to send and to receive; the payload is packed into the single
        /// ulong Data by CANProvider.getDataFromArray.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CANMsg
        {
            internal EventTag Tag;
            internal byte ChnIdx;
            internal ushort TransId;
            ushort PortHandle;
            internal byte Flags;
            byte res0;
            internal ulong Timestamp;
            internal uint Id;
            internal CANMsgMode CANflags;
            internal ushort Len;
            ulong res1;
            internal ulong Data;
            ulong res2;

            /// <summary>
            /// Builds a transmit event with tag TRANSMIT_MSG, no mode flags, every reserved field
            /// zeroed and Len taken from the array's length.
            /// </summary>
            internal CANMsg(uint chnIdx, uint msgId, byte[] data)
            {
                ChnIdx = (byte)chnIdx;
                Tag = EventTag.TRANSMIT_MSG;
                Flags = res0 = 0;
                TransId = PortHandle = 0;
                Timestamp = res2 = res1 = 0;
                CANflags = CANMsgMode.UNKNOWN;
                Id = msgId;
                Data = CANProvider.getDataFromArray(data);
                Len = (ushort)data.Length;
            }
        }

        [Flags]
        private enum TxMsgFlags : int
        {
            NONE = 0x0000,
            EDL = 0x0001,
            BRS = 0x0002,
            RTR = 0x0010,
            HIGHPRIO = 0x0080,
            WAKEUP = 0x0200
        }

        /// <summary>
        /// Packed V4 transmit event with a fixed 64-byte payload; flags carry EDL and BRS taken
        /// from the FrameType.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct CANTxEvt
        {
            FDEventTag tag;
            ushort transId;
            byte channelIndex;
            ushort res3;
            byte res4;
            internal uint Id;
            TxMsgFlags flags;
            byte dlc;
            byte res0;
            ushort res1;
            uint res2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            private byte[] data;

            /// <summary>
            /// CANProvider.lengthToDLC computes dlc from the payload length, and the payload is
            /// copied into a fresh 64-byte buffer. A payload longer than 64 bytes makes
            /// Buffer.BlockCopy throw ArgumentException, and a null _data throws before that.
            /// </summary>
            internal CANTxEvt(uint chnIdx, uint id, byte[] _data, FrameType type)
            {
                tag = FDEventTag.TX_MSG;
                transId = 0xFFFF;
                channelIndex = (byte)chnIdx;
                flags = TxMsgFlags.NONE;
                if ((type & FrameType.EDL) > 0) flags |= TxMsgFlags.EDL;
                if ((type & FrameType.BRS) > 0) flags |= TxMsgFlags.BRS;
                res3 = 0;
                res4 = res0 = 0;
                res2 = res1 = 0;
                Id = id;
                dlc = CANProvider.lengthToDLC((byte)_data.Length);
                data = new byte[64];
                Buffer.BlockCopy(_data, 0, data, 0, _data.Length);
            }
        }

        /// <summary>
        /// Packed FD bit-timing block handed to FdSetConfiguration; both constructors assign every
        /// field, so no reserved byte is left unset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CANFdConf
        {
            uint arbitrationBitRate;
            uint sjwAbr;
            uint tseg1Abr;
            uint tseg2Abr;
            uint dataBitRate;
            uint sjwDbr;
            uint tseg1Dbr;
            uint tseg2Dbr;
            byte reserved;
            OptionsType options;
            ushort reserved1;
            uint reserved2;

            enum OptionsType : byte
            {
                NotSet = 0,
                NO_ISO = 8
            }

            /// <summary>
            /// Uses fixed timing for both phases (TSeg1 6, TSeg2 3, SJW 2) whatever the two bit
            /// rates are; open picks this constructor when FDBitRateConfig is null.
            /// </summary>
            internal CANFdConf(uint _arbitrationBitRate, uint _dataBitRate)
            {
                reserved2 = reserved1 = reserved = 0;
                arbitrationBitRate = _arbitrationBitRate;
                dataBitRate = _dataBitRate;
                tseg1Abr = tseg1Dbr = 6;
                tseg2Abr = tseg2Dbr = 3;
                sjwAbr = sjwDbr = 2;
                options = OptionsType.NotSet;
            }

            /// <summary>
            /// The driver takes bit rates, so each phase's rate is computed from the clock (MHz) and
            /// its timing: Clock / (Brp * (1 + TSeg1 + TSeg2)).
            /// </summary>
            internal CANFdConf(CANConfiguration.BitRateConfig cfg)
            {
                reserved2 = reserved1 = reserved = 0;
                // For example, Clock 80, Brp 1, TSeg1 63 and TSeg2 16 give 80,000,000 / (1 * 80) =
                // 1,000,000.
                arbitrationBitRate = (uint)(cfg.Clock * 1_000_000L / (cfg.Nominal.Brp * (1 + cfg.Nominal.TSeg1 + cfg.Nominal.TSeg2)));
                tseg1Abr = (uint)cfg.Nominal.TSeg1;
                tseg2Abr = (uint)cfg.Nominal.TSeg2;
                sjwAbr = (uint)cfg.Nominal.Sjw;

                // Same formula for the data phase; for example, Clock 80, Brp 1, TSeg1 15 and
                // TSeg2 4 give 80,000,000 / 20 = 4,000,000.
                dataBitRate = (uint)(cfg.Clock * 1_000_000L / (cfg.Data.Brp * (1 + cfg.Data.TSeg1 + cfg.Data.TSeg2)));
                tseg1Dbr = (uint)cfg.Data.TSeg1;
                tseg2Dbr = (uint)cfg.Data.TSeg2;
                sjwDbr = (uint)cfg.Data.Sjw;

                options = cfg.NonISO ? OptionsType.NO_ISO : OptionsType.NotSet;
            }
        }
        #endregion

        /// <summary>
        /// Supplied by the owner and set once for each drained batch that queued at least one
        /// frame, so the owner knows to call receive.
        /// </summary>
        private readonly AutoResetEvent mRxEvent;
        /// <summary>
        /// Filled by the receive thread and emptied by receive and close; every access locks the
        /// queue object itself.
        /// </summary>
        private readonly Queue<CANFrame> mReceiveBuffer = new Queue<CANFrame>();
        /// <summary>
        /// Set by the receive thread on a transmit confirmation and awaited by send. Dispose nulls
        /// it, which is why every use goes through a null-conditional call.
        /// </summary>
        private AutoResetEvent mTxEvent = new AutoResetEvent(false);
        /// <summary>
        /// Selects the V3 or V4 structs and calls. The constructor raises it to V4 when the FD
        /// export exists, and open then overwrites it from the configuration.
        /// </summary>
        private InterfaceVersion mIfVersion = InterfaceVersion.V3;
        
        /// <summary>
        /// True once open has chosen V4; it also selects the larger receive queue.
        /// </summary>
        internal bool UseCANFD;
        private CANConfiguration mConfig;

        /// <summary>
        /// The three FD exports are bound only when xlCanFdSetConfiguration is found; otherwise
        /// they stay null and the wrapper stays at V3.
        /// </summary>
        internal CANLibWrapper(AutoResetEvent rxEvent)
        {
            mRxEvent = rxEvent;
            Transmit = createDelegate<TransmitFunc>("xlCanTransmit");
            Receive = createDelegate<ReceiveFunc>("xlReceive");
            CanSetReceiveMode = createDelegate<CanSetReceiveModeFunc>("xlCanSetReceiveMode");
            SetChannelBitrate = createDelegate<SetChannelBitrateFunc>("xlCanSetChannelBitrate");

            var procAddress = DLLWrapper.GetProcAddress(mHandle, "xlCanFdSetConfiguration");
            if (procAddress != IntPtr.Zero)
            {
                FdSetConfiguration = DLLWrapper.createDelegate<FdSetConfigurationFunc>(procAddress);
                TransmitEx = createDelegate<TransmitExFunc>("xlCanTransmitEx");
                CanReceive = createDelegate<CanReceiveFunc>("xlCanReceive");
                mIfVersion = InterfaceVersion.V4;
            }
            // Keeps only channels whose bus type is CAN, recording each one's config and hardware
            // type in the inherited lists.
            for (var i = 0; i < mDriverConfig.channelCount; i++)
            {
                var chCfg = mDriverConfig.channel[i];
                if (chCfg.busType == BusType.CAN)
                {
                    mChannels.Add(chCfg);
                    mAvailableHardware.Add(chCfg.hwType);
                }
            }
        }

        /// <summary>
        /// Returns true at once if a port is already open, without applying config. Otherwise the
        /// steps run in this order: initializeApp, OpenPort, bit timing, receive mode,
        /// ActivateChannel, then the receive thread. Every failure after the port opens closes it
        /// before throwing CANConfigException, and success always returns true.
        /// </summary>
        internal bool open(CANConfiguration config)
        {
            if (mPortHandle >= 0)
            {
                return true;
            }
            mConfig = config;

            var busType = BusType.CAN;

            var hwType = (HWType)(byte)config.HardwareType;
            initializeApp(hwType, config.Channel, busType);

            // permMask goes into OpenPort as the requested channels and comes back as the ones
            // granted init access. FD timing needs that access on every requested channel, so any
            // difference makes open fail.
            mAccessMask = mChannelConfig.channelMask;
            var permMask = mAccessMask;

            // FD mode is chosen only by the configuration; against a library without the V4
            // exports FdSetConfiguration is null, and the FD configuration below fails.
            mIfVersion = config.BaudrateFD != 0 || config.FDBitRateConfig != null ? InterfaceVersion.V4 : InterfaceVersion.V3;
            UseCANFD = mIfVersion == InterfaceVersion.V4;
            Status res;
            // The FD port gets a receive queue four times the classic size.
            var rxQueueSize = (uint)(UseCANFD ? 0x4000 : 0x1000);
            int portHandle = -1;
            if ((res = OpenPort(ref portHandle, mAppId, mAccessMask, ref permMask, rxQueueSize, mIfVersion, busType)) != Status.SUCCESS)
            {
                throw new CANConfigException(config.BusId, $"Failed to OpenPort with interface version {mIfVersion}, result={res}");
            }
            mPortHandle = portHandle;

            var rate = config.GetBitRateStr();

            if (UseCANFD)
            {
                if (mAccessMask != permMask)
                {
                    close();
                    throw new CANConfigException(config.BusId, "Init access required to initialize CANFD bitrate!");
                }

                // An explicit FDBitRateConfig wins; otherwise the two plain bit rates are used
                // with the fixed default timing.
                var fdConfig = config.FDBitRateConfig == null ? new CANFdConf((uint)config.Baudrate, (uint)config.BaudrateFD) : new CANFdConf(config.FDBitRateConfig);
                // A null FdSetConfiguration is reported as ERR_NOT_SUPPORTED and fails like any
                // other error.
                if ((res = FdSetConfiguration?.Invoke(portHandle, mAccessMask, ref fdConfig) ?? Status.ERR_NOT_SUPPORTED) != Status.SUCCESS)
                {
                    close();
                    throw new CANConfigException(config.BusId, $"Failed to set CAN FD configuration for Bitrate: {rate}, result={res}");
                }
            }
            else
            {
                // A classic Baudrate of 0 skips setting the bitrate.
                if (config.Baudrate != 0)
                {
                    if ((res = SetChannelBitrate.Invoke(portHandle, mAccessMask, config.Baudrate)) != Status.SUCCESS)
                    {
                        close();
                        throw new CANConfigException(config.BusId, $"Failed to set CAN bitrate: {rate}, result={res}");
                    }
                }               
            }

            CanSetReceiveMode(portHandle, 0x01, 0x01);  // Set the CAN receive mode
            
            // Activation comes after all configuration; RESET_CLOCK is passed both here and on
            // every resetChannel.
            if ((res = ActivateChannel(portHandle, mAccessMask, busType, ActivateFlags.RESET_CLOCK)) != Status.SUCCESS)
            {
                close();
                throw new CANConfigException(config.BusId, $"Failed to ActivateChannel, result={res}");
            }

            // The receive thread starts only once the channel is active.
            startReceiveThread();

            return true;
        }

        /// <summary>
        /// Clears queued frames after the base close, so a later receive cannot return frames from
        /// this session.
        /// </summary>
        internal override void close()
        {
            base.close();
            lock (mReceiveBuffer)
            {
                mReceiveBuffer.Clear();
            }            
        }

        /// <summary>
        /// Returns data.Length on success, or 0 when the port is closed, the driver refuses the
        /// frame or a required confirmation does not arrive. A full transmit queue resets the
        /// channel and retries until the driver returns anything else.
        /// </summary>
        internal int send(uint canID, byte[] data, FrameType type)
        {
            // Deactivates and then reactivates the channel; used on a full queue and on a
            // confirmation timeout.
            void resetChannel()
            {
                DeactivateChannel(mPortHandle, mAccessMask);
                ActivateChannel(mPortHandle, mAccessMask, BusType.CAN, ActivateFlags.RESET_CLOCK);
            }

            if (mPortHandle < 0)
            {
                return 0;
            }

            Status res;
            uint messageCount;
            // A confirmation left over from an earlier frame must not confirm this one.
            mTxEvent?.Reset();
            while (true)
            {
                // Reset on each pass because the count is passed by ref and read back; success
                // requires exactly one.
                messageCount = 1u;
                if (mIfVersion == InterfaceVersion.V4)
                {
                    var txEvents = new CANTxEvt[] { new CANTxEvt(mChannelConfig.channelIndex, canID, data, type) };
                    res = TransmitEx.Invoke(mPortHandle, mAccessMask, messageCount, ref messageCount, txEvents);
                }
                else
                {
                    // The V3 event takes the channel as a one-bit mask; for example, channelIndex
                    // 2 becomes 4.
                    var msg = new CANMsg(1u << mChannelConfig.channelIndex, canID, data);
                    res = Transmit(mPortHandle, mAccessMask, ref messageCount, ref msg);
                }
                if (res == Status.ERR_QUEUE_IS_FULL)
                {
                    resetChannel();
                }
                else break;
            }

            var success = res == Status.SUCCESS && messageCount == 1;
            // With TxTimeout set, success also needs a TX_OK or TX_COMPLETED event from the
            // receive thread within the timeout; a timeout resets the channel.
            if (success && mConfig.TxTimeout > 0)
            {
                // When mTxEvent is null after Dispose, this gives null rather than false, so the
                // send counts as successful without waiting.
                var signaled = mTxEvent?.WaitOne(mConfig.TxTimeout);
                if (signaled == false)
                {
                    resetChannel();
                    success = false;
                }
            }
            if (!success)
            {
                return 0;
            }
            return data.Length;
        }

        /// <summary>
        /// Waits on the cancel event (index 0) and the driver's notification handle (index 1), and
        /// index 0 ends the loop. Each notification drains events until a call returns anything
        /// other than SUCCESS, and any exception ends the thread without being reported.
        /// </summary>
        protected internal override void receiveThread() {
            // One buffer per event layout, reused for every driver call in this thread.
            var msg = new CANRxEvt();
            var canMsg = new CANMsg();
            var waitHandles = new WaitHandle[] {
                    mCancelEvent!,
                    mNativeHandle!
                };
            int index;
            try
            {
                while ((index = WaitHandle.WaitAny(waitHandles)) > 0)
                {
                    if (index == 1)
                    {
                        Status result = Status.SUCCESS;
                        var amount = 0;
                        while (result == Status.SUCCESS)
                        {
                            if (mIfVersion == InterfaceVersion.V4)
                            {
                                result = CanReceive.Invoke(mPortHandle, ref msg);
                                if (result == Status.SUCCESS)
                                {
                                    // The length is derived from the DLC for every event, though
                                    // only RX_OK uses it.
                                    byte length = msg.getLength();
                                    // Zero-length frames are data too, and their TX_OK confirms a send.
                                    switch (msg.Tag)
                                    {
                                        case FDEventTag.RX_OK:
                                            amount++;
                                            // Starts as a classic frame and gains EDL and BRS from
                                            // the matching receive flags.
                                            FrameType type = FrameType.CC;
                                            if ((msg.Flags & FDRxFlags.EDL) > 0) type |= FrameType.EDL;
                                            if ((msg.Flags & FDRxFlags.BRS) > 0) type |= FrameType.BRS;
                                            lock (mReceiveBuffer)
                                            {
                                                mReceiveBuffer.Enqueue(new CANFrame(ref mConfig.BusId, msg.Id, msg.Data, length, false, type));
                                            }
                                            break;
                                        case FDEventTag.TX_OK:
                                            mTxEvent?.Set();
                                            break;
                                        default:
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                var messageCount = 1u;
                                result = Receive(mPortHandle, ref messageCount, ref canMsg);
                                if (result == Status.SUCCESS && messageCount > 0 && canMsg.Tag == EventTag.RECEIVE_MSG)
                                {
                                    // In V3 a TX_COMPLETED receive event is the send confirmation.
                                    // Events with any other mode flag are dropped, and only
                                    // flag-free frames are queued, without a frame type.
                                    if ((canMsg.CANflags & CANMsgMode.TX_COMPLETED) > 0)
                                    {
                                        mTxEvent?.Set();
                                    }
                                    else if (canMsg.CANflags == 0)
                                    {
                                        amount++;
                                        lock (mReceiveBuffer)
                                        {
                                            mReceiveBuffer.Enqueue(new CANFrame(ref mConfig.BusId, canMsg.Id, canMsg.Data, (byte)canMsg.Len, false));
                                        }
                                    }
                                }
                            }
                        }

                        // Signals the owner once per batch, not once per frame.
                        if (amount > 0)
                        {
                            mRxEvent.Set();
                        }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Non-blocking: returns the oldest queued frame, or false with a null frame when the queue
        /// is empty.
        /// </summary>
        internal bool receive(out CANFrame canFrame)
        {
            canFrame = null;
            lock (mReceiveBuffer)
            {
                if (mReceiveBuffer.Count > 0)
                {
                    canFrame = mReceiveBuffer.Dequeue();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Base resources are released first, then the transmit event is disposed and nulled; later
        /// code reaches it only through null-conditional calls.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mTxEvent?.Dispose();
            mTxEvent = null;
        }
    }
}
