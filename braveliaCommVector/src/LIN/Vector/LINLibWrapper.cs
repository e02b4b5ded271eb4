/*
 * Drives a LIN channel as master through native driver functions that are bound as delegates when
 * the object is built. open() runs a fixed sequence: open the port, set the channel parameters,
 * fill the DLC table, install a zero response for the master ID, activate the channel, flush the
 * queue and start the receive thread. After that, the receive thread decodes LIN message events
 * into LINFrame objects and queues them. receive() and close() share that queue under the same
 * lock. send() sends a header request and then updates the slave response for the given ID.
 */
using bravelia.Comm.Vector;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace bravelia.Comm.LIN.Vector
{
    #region VecWrapper
    internal sealed class LINLibWrapper : LibWrapper
    {
        #region Function delegates
        private delegate Status xlLinSendRequest(int portHandle, ulong accessMask, byte linId, uint flags);
        private delegate Status xlLinSetChannelParams(int portHandle, ulong acessMask, LinStatPar statPar);
        private delegate Status xlLinSetDLC(int portHandle, ulong accessMask, byte[] DLC);
        private delegate Status xlLinSetSlave(int portHandle, ulong accessMask, byte linId, byte[] data, byte dlc, ChecksumType checksumType);
        private delegate Status xlLinSwitchSlave(int portHandle, ulong accessMask, byte linId, SlaveMode mode);
        private delegate Status xlReceive(int portHandle, ref uint EventCount, ref XLEventAll Event);
        #endregion

        #region Enum
        /// <summary>
        /// Laid out sequentially with Pack = 1 so the fields line up byte for byte with the native
        /// parameter block that LinSetChannelParams passes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct LinStatPar
        {
            private LinMode Mode;
            private uint Baudrate;
            private LinVersion Version;
            private uint reserved;

            /// <summary>
            /// The reserved field is always written as zero, and the channel is always configured
            /// in the mode the caller gives.
            /// </summary>
            public LinStatPar(LinMode mode, uint baudrate, LinVersion version)
            {
                Mode = mode;
                Baudrate = baudrate;
                Version = version;
                reserved = 0;
            }
        }

        private enum EventTag : byte
        {
            NO_COMMAND = 0,
            RECEIVE_MSG = 1,
            CHIP_STATE = 4,
            TRANSCEIVER = 6,
            TIMER = 8,
            TRANSMIT_MSG = 10,
            SYNC_PULSE = 11,
            APPLICATION_NOTIFICATION = 15,
            LIN_MSG = 20,
            LIN_ERRMSG = 21,
            LIN_SYNCERR = 22,
            LIN_NOANS = 23,
            LIN_WAKEUP = 24,
            LIN_SLEEP = 25,
            LIN_CRCINFO = 26,
        };

        /// <summary>
        /// The event header is 16 bytes with Pack = 1 (1+1+2+2+1+1+8). XLEventAll adds a 32-byte
        /// payload after it, which is read in different ways depending on Tag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private class XLEvent
        {
            public EventTag Tag;
            byte ChnIdx;
            ushort TransId;
            ushort PortHandle;
            byte flags;
            byte reserved;
            public ulong TimeStamp;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class XLEventAll : XLEvent
        {
            /// <summary>
            /// XL_LIN_XLDRIVER_EVENT:ID_LIN_MSG
            /// XL_LIN_XLDRIVER_EVENT:ID_LIN_ERRMSG
            /// XL_LIN_XLDRIVER_EVENT:ID_LIN_WAKEUP
            /// XL_LIN_XLDRIVER_EVENT:ID_LIN_SLEEP
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Specific;
        }

        /// <summary>
        /// This is a view of the 32-byte Specific payload for LIN_MSG events. Its 12 packed bytes
        /// are the ID, DLC, flags, 8 data bytes and CRC.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class LinMsg
        {
            /// <summary>
            /// LIN Id.
            /// </summary>
            public byte ID;

            /// <summary>
            /// Dlc of the event.
            /// </summary>
            public byte DLC;

            /// <summary>
            /// LIN message type
            /// </summary>
            public MsgFlags Flags;

            /// <summary>
            /// The LIN message data
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Data;

            /// <summary>
            /// Crc error. Fill in 0 for LIN 1.3 messages.
            /// </summary>
            public byte CRC;
        }

        /// <summary>
        /// This is the payload layout for wakeup events: one flag byte, three bytes of padding,
        /// then two 32-bit values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class LinWakeup
        {
            /// <summary>
            /// PORT_XLDRIVER_EVENT_LIN_WAKEUP_FLAGS
            /// </summary>
            public EvtWakeUpFlags Flags;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            byte[] unused;

            /// <summary>
            /// Start of the wakeup signal. Unused. 
            /// </summary>
            public uint StartOffs;

            /// <summary>
            /// Width of the wakeup signal. Unused.
            /// </summary>
            public uint Width;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class LinSleep
        {
            public EvtSleepFlags Flags;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private sealed class LinNoAns : XLEvent
        {
            public byte ID;
        };

        internal enum LinVersion : int
        {
            _1_3 = 1,
            _2_0 = 2,
            _2_1 = 3
        }

        [Flags]
        private enum MsgFlags : byte
        {
            TX = 0x40,
            /// <summary>
            /// This mask covers bits 0x80 and 0x01. The receive thread drops a message if either
            /// bit is set. For example, flags 0x40 give 0x40 &amp; 0x81 = 0, so that frame is kept
            /// and marked as TX.
            /// </summary>
            CRCERROR = 0x80 | 0x01
        }

        /// <summary>
        /// This value is passed straight to LinSetSlave to select the checksum calculation for a
        /// slave response.
        /// </summary>
        internal enum ChecksumType : ushort
        {
            CALC_CHECKSUM = 0x0100,
            CALC_CHECKSUM_ENHANCED = 0x0200
        }

        /// <summary>
        /// This value is passed to LinSwitchSlave by switchSlave to turn the response for one ID on
        /// (0xFF) or off (0x00).
        /// </summary>
        internal enum SlaveMode : byte
        {
            ON = 0xFF,
            OFF = 0x00
        }

        [Flags]
        private enum EvtWakeUpFlags : byte
        {
            INTERNAL = 0x1
        }

        [Flags]
        private enum EvtSleepFlags : byte
        {
            STAYALIVE = 0x00,
            SET_SLEEPMODE = 0x01,
            COMESFROM_SLEEPMODE = 0x02
        }

        private enum LinMode : int
        {
            MASTER = 1,
            SLAVE = 2
        }
        #endregion

        #region Members
        readonly xlLinSetChannelParams LinSetChannelParams;
        readonly xlLinSendRequest LinSendRequest;
        readonly xlLinSetDLC LinSetDLC;
        readonly xlLinSetSlave LinSetSlave;
        readonly xlReceive Receive;
        readonly xlLinSwitchSlave LinSwitchSlave;

        LINConfiguration? mConfig;
        byte mMasterId;
        /// <summary>
        /// This queue is shared between the receive thread, which enqueues, and receive() and
        /// close(), which dequeue and clear. Every access goes through lock(mReceiveBuffer).
        /// </summary>
        readonly Queue<LINFrame> mReceiveBuffer = new Queue<LINFrame>();
        #endregion

        #region Constructor
        internal LINLibWrapper()
        {
            LinSetChannelParams = createDelegate<xlLinSetChannelParams>(nameof(xlLinSetChannelParams));
            LinSetDLC = createDelegate<xlLinSetDLC>(nameof(xlLinSetDLC));
            LinSendRequest = createDelegate<xlLinSendRequest>(nameof(xlLinSendRequest));
            LinSetSlave = createDelegate<xlLinSetSlave>(nameof(xlLinSetSlave));
            Receive = createDelegate<xlReceive>(nameof(xlReceive));
            LinSwitchSlave = createDelegate<xlLinSwitchSlave>(nameof(xlLinSwitchSlave));

            // Only driver channels whose bus type is LIN are kept. Their configurations and
            // hardware types are recorded in the lists inherited from the base.
            for (int i = 0; i < mDriverConfig.channelCount; i++)
            {
                ChannelConfig chConfig = mDriverConfig.channel[i];
                if (chConfig.busType != BusType.LIN)
                    continue;

                mChannels.Add(chConfig);
                mAvailableHardware.Add(chConfig.hwType);
            }
        }
        #endregion

        #region Methods

        internal bool open(LINConfiguration config)
        {
            // If the port is already open, the call returns true at once and the new config is
            // ignored, so calling it again does not reconfigure the channel.
            if (mPortHandle >= 0) return true;

            mConfig = config;
            initializeApp((HWType)config.HardwareType, config.Channel, BusType.LIN);

            ulong accessMask = mAccessMask;
            Status res = Status.SUCCESS;
            if ((res = OpenPort(ref mPortHandle, mAppId, mAccessMask, ref accessMask, 256, InterfaceVersion.V3, BusType.LIN)) != Status.SUCCESS
                || mPortHandle < 0) throw new CAN.CANConfigException(config.BusId, $"Failed to OpenPort, result={res}");


            // The channel is always set up as LIN master, using the configured baud rate and the
            // version mapped by toLINVersion.
            LinStatPar statPar = new LinStatPar(LinMode.MASTER, config.Baudrate, toLINVersion(config.Version));
            if ((res = LinSetChannelParams(mPortHandle, mAccessMask, statPar)) != Status.SUCCESS)
            {
                close();
                throw new CAN.CANConfigException(config.BusId, $"Failed to set LIN channel params for (Baudrate:{config.Baudrate} Version:{config.Version}), result={res}");
            }

            // There is one entry for each of the 64 six-bit LIN IDs. Every ID gets the same
            // configured DLC.
            byte[] dlcs = new byte[64];
            for (int i = 0; i < dlcs.Length; i++)
                dlcs[i] = config.DLC;
            if ((res = LinSetDLC(mPortHandle, mAccessMask, dlcs)) != Status.SUCCESS)
            {
                close();
                throw new CAN.CANConfigException(config.BusId, $"Failed to set LIN DLC, result={res}");
            }

            // An 8-byte zero buffer is installed as the initial response for MasterID, sent with
            // the configured DLC and the classic checksum.
            byte[] buffer = new byte[8];
            if ((res = LinSetSlave(mPortHandle, mAccessMask, config.MasterID, buffer, config.DLC, ChecksumType.CALC_CHECKSUM)) != Status.SUCCESS)
            {
                close();
                throw new CAN.CANConfigException(config.BusId, $"Failed to set LIN Slave (Id:{config.MasterID} DLC:{config.DLC}), result={res}");
            }

            if ((res = ActivateChannel(mPortHandle, mAccessMask, BusType.LIN, ActivateFlags.RESET_CLOCK)) != Status.SUCCESS)
            {
                close();
                throw new CAN.CANConfigException(config.BusId, $"Failed to ActivateChannel, result={res}");
            }

            // The receive queue is flushed before the thread starts, so events that arrived during
            // setup are not delivered as frames.
            FlushReceiveQueue(mPortHandle);
            mMasterId = config.MasterID;
            startReceiveThread();

            return res == Status.SUCCESS;
        }

        /// <summary>
        /// A header request is sent for masterId. If that succeeds, the response for slaveId is set
        /// to data. The method returns data.Length on success and 0 if the port is closed or either
        /// call fails.
        /// </summary>
        internal int send(byte masterId, byte slaveId, byte[] data, ChecksumType type)
        {
            if (mPortHandle < 0) return 0;
            Status res;
            if ((res = LinSendRequest(mPortHandle, mAccessMask, masterId, 0)) == Status.SUCCESS)
            {                
                // Buffer must be at least 8 bytes long! (max DLC supported)
                byte[] buffer = new byte[8];
                // The data is copied into a zero-filled 8-byte buffer, so 3 bytes of data leave
                // bytes 3–7 at zero with DLC 3. Data longer than 8 bytes makes BlockCopy throw.
                Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
                res = LinSetSlave(mPortHandle, mAccessMask, slaveId, buffer, (byte)data.Length, type);
            }
            if (res != Status.SUCCESS)
                return 0;
            return data.Length;
        }

        protected internal override void receiveThread()
        {
            try
            {
                WaitHandle[] waitHandles = new WaitHandle[] { mCancelEvent, mNativeHandle };
                int index;
                // WaitAny returns 0 for the cancel event, which ends the loop. It returns 1 for
                // the native notification handle. With no timeout given, there are no other
                // results.
                while ((index = WaitHandle.WaitAny(waitHandles)) > 0)
                {
                    if (index == 1)
                    {
                        Status res = Status.SUCCESS;
                        // After one notification, events are drained one at a time until Receive
                        // returns anything other than SUCCESS.
                        while (res == Status.SUCCESS)
                        {
                            // The count is reset to 1 on every pass because Receive takes it by
                            // reference. A fresh event object is created so no payload from the
                            // previous event is carried over.
                            uint messageCount = 1;
                            XLEventAll linEvent = new XLEventAll();

                            res = Receive(mPortHandle, ref messageCount, ref linEvent);
                            if (res == Status.SUCCESS)
                            {
                                switch (linEvent.Tag)
                                {
                                    case EventTag.LIN_WAKEUP:
                                        break;
                                    case EventTag.LIN_SLEEP:
                                        break;
                                    case EventTag.LIN_MSG:
                                        // The 32-byte payload is reinterpreted as a LinMsg. Events
                                        // that fail the conversion are skipped.
                                        if (linEvent.Specific.convertToReference<LinMsg>(out LinMsg linMsg))
                                        {
                                            if ((linMsg.Flags & MsgFlags.CRCERROR) == 0)
                                            {
                                                lock (mReceiveBuffer)
                                                    mReceiveBuffer.Enqueue(new LINFrame(ref mConfig!.BusId, linMsg.ID, linMsg.Data, linMsg.DLC, (linMsg.Flags & MsgFlags.TX) > 0));
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }        

        /// <summary>
        /// This call does not block. It returns false with a null frame when the queue is empty,
        /// and otherwise removes the oldest frame.
        /// </summary>
        internal bool receive(out LINFrame linFrame)
        {
            linFrame = null;
            lock (mReceiveBuffer)
            {
                if (mReceiveBuffer.Count > 0)
                {
                    linFrame = mReceiveBuffer.Dequeue();
                    return true;
                }
            }
            return false;
        }

        internal bool switchSlave(byte id, SlaveMode slaveMode)
        {
            if (mPortHandle < 0) return false;
            return LinSwitchSlave(mPortHandle, mAccessMask, id, slaveMode) == Status.SUCCESS;
        }

        /// <summary>
        /// Maps the public version enum onto the native numbering. Any value that is not listed
        /// throws NotSupportedException.
        /// </summary>
        private static LinVersion toLINVersion(bravelia.Comm.LIN.LinVersion version) => version switch
        {
            bravelia.Comm.LIN.LinVersion._1_3 => LinVersion._1_3,
            bravelia.Comm.LIN.LinVersion._2_0 => LinVersion._2_0,
            bravelia.Comm.LIN.LinVersion._2_1 => LinVersion._2_1,
            _ => throw new NotSupportedException(version.ToString())
        };

        /// <summary>
        /// The queue is cleared after the base close, so frames from an earlier session are not
        /// returned after the channel is reopened.
        /// </summary>
        internal override void close()
        {
            base.close();
            lock (mReceiveBuffer)
                mReceiveBuffer.Clear();
        }
        #endregion
    }
    #endregion
}
