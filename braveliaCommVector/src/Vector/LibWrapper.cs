/*
 * Binds the native CAN driver library's exported functions to delegates and keeps the state one
 * port needs: the driver configuration, the chosen channel, the port handle, its access mask and
 * the receive task. The constructor opens the driver only for the first live instance, counted in
 * a static field shared by every subclass, and then reads the driver configuration. initializeApp
 * registers the application channel and resets the port handle. Once mPortHandle holds an open
 * port, startReceiveThread obtains the driver's notification handle and runs the subclass's
 * receiveThread on a task. close stops that task before deactivating the channel and closing the
 * port, and Dispose closes the driver once the last instance is gone.
 */
using bravelia.Helpers;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CA1401 // P/Invokes should not be visible
#pragma warning disable CA1028 // Enum Storage should be Int32
#pragma warning disable IDE1006 // Naming Styles
namespace bravelia.Comm.Vector
{
    #region vxlapi.h

    /// <summary>
    /// Abstract: a subclass supplies receiveThread, the loop that startReceiveThread runs.
    /// </summary>
    internal abstract class LibWrapper : DLLWrapper
    {
        #region Types

        /// <summary>
        /// Each value is a single bit, so modes can be told apart by mask. It is stored as one byte
        /// to match the last field of both native parameter blocks.
        /// </summary>
        protected internal enum CANOpMode : byte
        {
            CAN20 = 1 << 0,
            CANFD = 1 << 1,
            CANFD_NO_ISO = 1 << 3,
        }

        /// <summary>
        /// Each member is one bit, so a channel's bus capabilities can be combined and tested as a
        /// mask; NONE is 0.
        /// </summary>
        [Flags]
        protected internal enum BusType : uint
        {
            NONE = 0,
            CAN = 1u << 0,
            LIN = 1u << 1,
            FLEXRAY = 1u << 2,
            AFDX = 1u << 3,
            MOST = 1u << 4,
            DAIO = 1u << 6,
            J1708 = 1u << 7,
            KLINE = 1u << 10,
            ETHERNET = 1u << 11,
            A429 = 1u << 12,
        }

        /// <summary>
        /// The constructor, initializeApp and startReceiveThread treat any value other than SUCCESS
        /// as failure and put its name in the exception message; close does not check the codes.
        /// </summary>
        protected internal enum Status : short
        {
            SUCCESS                        = 0,
            PENDING                        = 1,
            ERR_QUEUE_IS_EMPTY             = 10,
            ERR_QUEUE_IS_FULL              = 11,
            ERR_TX_NOT_POSSIBLE            = 12,
            ERR_NO_LICENSE                 = 14,
            ERR_WRONG_PARAMETER            = 101,
            ERR_TWICE_REGISTER             = 110,
            ERR_INVALID_CHAN_INDEX         = 111,
            ERR_INVALID_ACCESS             = 112,
            ERR_PORT_IS_OFFLINE            = 113,
            ERR_CHAN_IS_ONLINE             = 116,
            ERR_NOT_IMPLEMENTED            = 117,
            ERR_INVALID_PORT               = 118,
            ERR_HW_NOT_READY               = 120,
            ERR_CMD_TIMEOUT                = 121,
            ERR_CMD_HANDLING               = 122,
            ERR_HW_NOT_PRESENT             = 129,
            ERR_NOTIFY_ALREADY_ACTIVE      = 131,
            ERR_INVALID_TAG                = 132,
            ERR_INVALID_RESERVED_FLD       = 133,
            ERR_INVALID_SIZE               = 134,
            ERR_INSUFFICIENT_BUFFER        = 135,
            ERR_ERROR_CRC                  = 136,
            ERR_BAD_EXE_FORMAT             = 137,
            ERR_NO_SYSTEM_RESOURCES        = 138,
            ERR_NOT_FOUND                  = 139,
            ERR_INVALID_ADDRESS            = 140,
            ERR_REQ_NOT_ACCEPT             = 141,
            ERR_INVALID_LEVEL              = 142,
            ERR_NO_DATA_DETECTED           = 143,
            ERR_INTERNAL_ERROR             = 144,
            ERR_UNEXP_NET_ERR              = 145,
            ERR_INVALID_USER_BUFFER        = 146,
            ERR_NO_RESOURCES               = 152,
            ERR_WRONG_CHIP_TYPE            = 153,
            ERR_WRONG_COMMAND              = 154,
            ERR_INVALID_HANDLE             = 155,
            ERR_RESERVED_NOT_ZERO          = 157,
            ERR_INIT_ACCESS_MISSING        = 158,
            ERR_CANNOT_OPEN_DRIVER         = 201,
            ERR_WRONG_BUS_TYPE             = 202,
            ERR_DLL_NOT_FOUND              = 203,
            ERR_INVALID_CHANNEL_MASK       = 204,
            ERR_NOT_SUPPORTED              = 205,
            ERR_CONNECTION_BROKEN          = 210,
            ERR_CONNECTION_CLOSED          = 211,
            ERR_INVALID_STREAM_NAME        = 212,
            ERR_CONNECTION_FAILED          = 213,
            ERR_STREAM_NOT_FOUND           = 214,
            ERR_STREAM_NOT_CONNECTED       = 215,
            ERR_QUEUE_OVERRUN              = 216,
            ERROR                          = 255,
            ERR_INVALID_DLC                = 513,
            ERR_INVALID_CANID              = 514,
            ERR_INVALID_FDFLAG_MODE20      = 515,
            ERR_EDL_RTR                    = 516,
            ERR_EDL_NOT_SET                = 517,
            ERR_UNKNOWN_FLAG               = 518,
        }

        /// <summary>
        /// Pack = 1 keeps the fields byte-adjacent as in the native layout: 4 bytes of bitRate,
        /// five single bytes, 7 reserved bytes and one mode byte make 17 bytes, which fits in the
        /// 28-byte busParams union of ChannelConfig.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected internal sealed class CANBusParams
        {
            public uint bitRate;
            public byte sjw;
            public byte tseg1;
            public byte tseg2;
            public byte sam;
            public byte outputMode;
            /// <summary>
            /// SizeConst fixes this inline array at 7 bytes in the native layout, which places
            /// canOpMode at offset 16.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved;
            public CANOpMode canOpMode;
        }

        /// <summary>
        /// Same packed size as CANBusParams: 4 bytes, then 8 timing bytes for the arbitration and
        /// data phases, then 4 bytes of data bit rate, put canOpMode at offset 16 in both views of
        /// the union.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected internal sealed class CANFDBusParams
        {
            public uint arbitrationBitRate;
            public byte sjwAbr;
            public byte tseg1Abr;
            public byte tseg2Abr;
            public byte samAbr;
            public byte outputMode;
            public byte sjwDbr;
            public byte tseg1Dbr;
            public byte tseg2Dbr;
            public uint dataBitRate; /* Data phase bitrate */
            public CANOpMode canOpMode; /* CAN operation mode */
        }

        /// <summary>
        /// Mirrors one native channel descriptor. Pack = 1 and every SizeConst must stay unchanged,
        /// because DriverConfig marshals 64 of these back to back and any size change shifts every
        /// later field and entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected internal struct ChannelConfig
        {
            /// <summary>
            /// Fixed 32-byte, zero-padded ASCII buffer, read through Name, which strips the
            /// padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private byte[] name;
            public HWType hwType;          /* Hardware type */
            public byte hwIndex;           /* Hardware index */
            public byte hwChannel;         /* Hardware Channel */
            public ushort transceiverType;  /* CAN trasceiver type */
            public ushort transceiverState; /* CAN trasceiver state */
            public ushort configError;      /* Configuration error */
            public byte channelIndex;      /* = channel no. (b0..3 & module no. b4..7 (CANcardX...)) */
            public ulong channelMask;       /* = 1<<channelIndex */
            public uint channelCapabilities;
            public uint channelBusCapabilities;
            public byte isOnBus;           /* Channel already on Bus? (Dyn. Channel Config.) */
            public uint connectedBusType;   /* Bustyp (if already on bus) */
            public BusType busType;           /* Bustype of this channel */
            /// <summary>
            /// Raw bytes of the native bus-parameter union. The caller picks the layout by reading
            /// either CANBusParams or CANFDBusParams, and the choice must match the channel's mode.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            private byte[] busParams;//union {can, canFD, most, flexray, etc};
            private uint doNotUse;                  /* Do Not Use! */
            public uint driverVersion;              /* Version number of the low level driver for this channel */
            public uint interfaceVersion;           /* Highest provided interface number */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public uint[] raw_data;                 /* Can be used for device-specific data */
            public uint serialNumber;               /* Serial number*/
            public uint articleNumber;              /* Article number,n/a for VN1000 */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            private byte[] transceiverName;         /* Name of transceiver template */
            public uint specialCabFlags;            /* Special cab (VN1610) flags */
            public uint dominantTimeout;            /* Special cab (VN1610) value: */
            public byte dominantRecessiveDelay;    /* (value * 0.98 * bit-time) after last dominant bit */
            public byte recessiveDominantDelay;    /* (value * 1.2 * bit-time) after last recessive bit */
            public byte connectionInfo;            /* additional connection information for output */
            public byte currentlyAvailableTimestamps; /* additional clock domains available (f.e. for VN5610A 'system uptime')*/
            public ushort minimalSupplyVoltage;     /* minimal supply voltage for this channel in units of mV (mV = VTotal - VDIN5) -1 = unsupported */
            public ushort maximalSupplyVoltage;     /* maximal supply voltage for this channel in units of mV       -1 = unsupported*/
            public uint maximalBaudrate;            /* maximal Baudrate for this channel in units of Hz             -1 = unsupported*/
            public byte fpgaCoreCapabilities;      /* Features available for sync/async pulses */
            public byte specialDeviceStatus;       /* Bitfield providing additional status (running async/master pulse;) */
            public ushort channelBusActiveCapabilities;/* Channel capabilities in active mode */
            public ushort breakOffset;                 /* in units of 10ns */
            public ushort delimiterOffset;             /* in units of 10ns */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            private uint[] reserved;                //[3]

            /// <summary>
            /// Trim('\0') drops the zero padding of the fixed buffer, so a 5-character name yields
            /// a 5-character string, not one of 32 characters.
            /// </summary>
            internal string Name => Encoding.ASCII.GetString(name).Trim('\0');
            internal string Transceiver => Encoding.ASCII.GetString(transceiverName).Trim('\0');
            /// <summary>
            /// Each read converts busParams again through Extensions.convertToReference; nothing is
            /// cached.
            /// </summary>
            internal CANFDBusParams CANFDBusParams
            {
                get { Extensions.convertToReference<CANFDBusParams>(busParams, out var result); return result; }
            }
            internal CANBusParams CANBusParams
            {
                get { Extensions.convertToReference<CANBusParams>(busParams, out var result); return result; }
            }
        }

        /// <summary>
        /// Target of GetDriverConfig: a header followed by a 64-entry channel array whose size is
        /// fixed by the native layout, whatever channelCount reports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected internal struct DriverConfig
        {
            public uint dllVersion;       /* version number of the vxlapi.dll */
            public uint channelCount;     /* number of found channels */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            private uint[] reserved;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public ChannelConfig[] channel;
        }

        /// <summary>
        /// Passed to OpenPort to choose the driver interface version.
        /// </summary>
        protected internal enum InterfaceVersion
        {
            V2 = 2,
            V3 = 3,
            V4 = 4
        }

        /// <summary>
        /// Flag value passed to ActivateChannel; NONE activates the channel without RESET_CLOCK.
        /// </summary>
        protected internal enum ActivateFlags
        {
            NONE = 0,
            RESET_CLOCK = 8
        }

        #region Functions

        /// <summary>
        /// These delegate shapes must match the native exports. Status is a 16-bit return, ref
        /// parameters pass pointers to caller storage, and GetChannelMask returns a 64-bit mask
        /// rather than a Status.
        /// </summary>
        private delegate Status Function();
        private delegate Status GetApplConfigFunc(string appName, uint appChannel, ref HWType hwType, ref int hwIndex, ref int hwChannel, BusType busType);
        private delegate Status SetApplConfigFunc(string appName, uint appChannel, HWType hwType, int hwIndex, int hwChannel, BusType busType);
        private delegate Status PopupHwConfigFunc(string callSign, uint waitForFinish);
        private delegate Status GetDriverConfigFunc(ref DriverConfig driverConfig);
        /// <summary>
        /// The driver writes portHandle and permissionMask; accessMask selects channels by bit.
        /// </summary>
        protected internal delegate Status OpenPortFunc(ref int portHandle, string userName, ulong accessMask, ref ulong permissionMask, uint rxQueueSize,
            InterfaceVersion xlInterfaceVersion, BusType busType);
        protected internal delegate Status ClosePortFunc(int portHandle);
        private delegate ulong GetChannelMaskFunc(HWType hwType, int hwIndex, int hwChannel);
        protected internal delegate Status ActivateChannelFunc(int portHandle, ulong accessMask, BusType busType, ActivateFlags flags);
        protected internal delegate Status DeactivateChannelFunc(int portHandle, ulong accessMask);
        /// <summary>
        /// The driver writes its event handle into evtHandle; queueLevel is the queue fill at which
        /// notification is requested.
        /// </summary>
        protected internal delegate Status SetNotificationFunc(int portHandle, ref IntPtr evtHandle, int queueLevel);
        protected internal delegate Status xlFlushReceiveQueue(int portHandle);

        private readonly Function OpenDriver;
        private readonly Function CloseDriver;
        protected internal readonly OpenPortFunc OpenPort;
        protected internal readonly ClosePortFunc ClosePort;
        private readonly GetApplConfigFunc GetApplConfig;
        private readonly SetApplConfigFunc SetApplConfig;
        private readonly PopupHwConfigFunc PopupHwConfig;
        private readonly GetDriverConfigFunc GetDriverConfig;
        /// <summary>
        /// Filled once by GetDriverConfig in the constructor; being readonly, it stays that
        /// snapshot afterwards.
        /// </summary>
        protected internal readonly DriverConfig mDriverConfig;
        private readonly GetChannelMaskFunc GetChannelMask;
        protected internal readonly ActivateChannelFunc ActivateChannel;
        protected internal readonly DeactivateChannelFunc DeactivateChannel;
        protected internal readonly SetNotificationFunc SetNotification;
        protected internal readonly xlFlushReceiveQueue FlushReceiveQueue;

        #endregion

        #endregion

        /// <summary>
        /// Static, so one count covers every LibWrapper of any subclass in the process. The driver
        /// is opened when the count goes from 0 to 1 and closed when Dispose brings it back to 0.
        /// </summary>
        protected internal static int mInstanceCounter = 0;
        /// <summary>
        /// Searched by initializeApp for the entry matching a hardware type and hardware channel.
        /// </summary>
        protected internal readonly List<ChannelConfig> mChannels = new List<ChannelConfig>();
        protected internal readonly HashSet<HWType> mAvailableHardware = new HashSet<HWType>();
        /// <summary>
        /// -1 means no open port; close returns at once while the value is negative.
        /// </summary>
        protected internal int mPortHandle = -1;
        protected internal ulong mAccessMask;
        protected internal string mAppId;
        protected internal ChannelConfig mChannelConfig;
        /// <summary>
        /// Created by startReceiveThread and disposed and nulled by close; a non-null value means a
        /// receive task was started.
        /// </summary>
        protected internal ManualResetEvent mCancelEvent;
        protected internal NativeWaitHandle mNativeHandle;
        private Task mReceiveTask;
        private bool mDisposed;

        /// <summary>
        /// Returns a new array copied from the set, so callers cannot change mAvailableHardware
        /// through it.
        /// </summary>
        public HWType[] AvailableHardwareTypes
        {
            get { var result = new HWType[mAvailableHardware.Count]; mAvailableHardware.CopyTo(result); return result; }
        }

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit library; a 32-bit process
        /// loads the other one.
        /// </summary>
        internal LibWrapper() : base(IntPtr.Size == 8 ? "vxlapi64.dll" : "vxlapi.dll")
        {
            // Every export is bound by name here, before any of them is called; each function used
            // later in this class must be bound here.
            this.OpenDriver = createDelegate<Function>("xlOpenDriver");
            this.CloseDriver = createDelegate<Function>("xlCloseDriver");
            this.GetApplConfig = createDelegate<GetApplConfigFunc>("xlGetApplConfig");
            this.SetApplConfig = createDelegate<SetApplConfigFunc>("xlSetApplConfig");
            this.PopupHwConfig = createDelegate<PopupHwConfigFunc>("xlPopupHwConfig");
            this.GetDriverConfig = createDelegate<GetDriverConfigFunc>("xlGetDriverConfig");
            this.OpenPort = createDelegate<OpenPortFunc>("xlOpenPort");
            this.ClosePort = createDelegate<ClosePortFunc>("xlClosePort");
            this.GetChannelMask = createDelegate<GetChannelMaskFunc>("xlGetChannelMask");
            this.ActivateChannel = createDelegate<ActivateChannelFunc>("xlActivateChannel");
            this.DeactivateChannel = createDelegate<DeactivateChannelFunc>("xlDeactivateChannel");
            this.SetNotification = createDelegate<SetNotificationFunc>("xlSetNotification");
            this.FlushReceiveQueue = createDelegate<xlFlushReceiveQueue>("xlFlushReceiveQueue");

            Status result;
            // Only the first instance opens the driver. If that fails, the counter stays at 0 and
            // there is nothing to undo.
            if (mInstanceCounter == 0 && (result = OpenDriver()) != Status.SUCCESS)
                throw new CAN.CANConfigException("Vector Driver", 
                    $"Failed to open the hardware driver, result={result}");
            mInstanceCounter++;

            // GetDriverConfig runs for every instance, not only the first, so each instance holds
            // its own snapshot.
            mDriverConfig = default;
            if ((result = GetDriverConfig(ref mDriverConfig)) != Status.SUCCESS)
            {
                // No instance is left to dispose, so this one is uncounted here.
                if (--mInstanceCounter == 0) CloseDriver();
                throw new CAN.CANConfigException("Vector Driver", 
                    $"Failed to get driver config, result={result}");
            }
        }

        protected internal void initializeApp(HWType hwType, int channel, BusType busType)
        {
            // Example: assembly Foo and channel 2 give the application name Foo_2, so each channel
            // number gets its own application entry.
            mAppId = $"{Assembly.GetExecutingAssembly().GetName().Name}_{channel}";

            // Matches on hardware type and hardware channel; the entry is kept in mChannelConfig,
            // and its hwIndex and hwChannel go to SetApplConfig.
            mChannelConfig = mChannels.FirstOrDefault(x => x.hwType == hwType && x.hwChannel == channel);
            // Maps application channel 0 of mAppId to that hardware channel for the given bus
            // type.
            var result = SetApplConfig(mAppId, 0, hwType, mChannelConfig.hwIndex, mChannelConfig.hwChannel, busType);
            if (result != Status.SUCCESS) throw new CAN.CANConfigException(string.Empty, 
                $"Failed to SetApplConfig, result={result}");

            // No port is open right after registration, so close does nothing until a port handle
            // is stored.
            mPortHandle = -1;
        }

        internal void startReceiveThread()
        {
            IntPtr notifyHandle = IntPtr.Zero;
            // mPortHandle must already hold an open port. On a result other than SUCCESS, the
            // exception is thrown before either handle or the task is created.
            var result = SetNotification.Invoke(mPortHandle, ref notifyHandle, 1);
            if (result != Status.SUCCESS) throw new CAN.CANConfigException(string.Empty, $"SetNotification returned {result}");

            // Both handles exist before the task starts, so receiveThread can use them from its
            // first iteration.
            mCancelEvent = new ManualResetEvent(false);
            mNativeHandle = new NativeWaitHandle(notifyHandle);

            // The task is kept so that close can wait for receiveThread to end.
            mReceiveTask = Task.Factory.StartNew(() => receiveThread());
        }

        internal virtual void close()
        {
            // A second close, or a close before any port was opened, returns here.
            if (mPortHandle < 0) return;
            if (mCancelEvent != null)
            {
                // Signals the receive loop to stop and waits for it to end, so the wait handles
                // and the port are not released under it.
                mCancelEvent.Set();
                mReceiveTask?.Wait();
                mReceiveTask = null;
                mNativeHandle?.Dispose();
                mNativeHandle = null;
                mCancelEvent.Dispose();
                mCancelEvent = null;
            }
            // The channel is deactivated before the port is closed. The results are not checked,
            // so close always finishes and resets the handle.
            DeactivateChannel(mPortHandle, mAccessMask);
            ClosePort(mPortHandle);
            mPortHandle = -1;
        }

        public override void Dispose()
        {
            // Each instance is counted off once, so a repeated Dispose cannot close the driver
            // under another live instance.
            if (mDisposed) return;
            mDisposed = true;
            // close runs before the counter drops, so the port is closed while the driver is still
            // open.
            close();
            mCancelEvent?.Dispose();
            // Floors the counter at 0. The driver is closed when the count reaches 0.
            mInstanceCounter = Math.Max(mInstanceCounter -= 1, 0);
            if (mInstanceCounter == 0) CloseDriver();
            base.Dispose();
        }

        internal sealed class NativeWaitHandle : WaitHandle
        {
            public NativeWaitHandle(IntPtr handle)
            {
                // ownsHandle is false, so disposing this wrapper leaves open the handle that the
                // driver wrote through SetNotification.
                this.SafeWaitHandle = new SafeWaitHandle(handle, false);
            }
        }

        /// <summary>
        /// Runs on the task started by startReceiveThread and must return once mCancelEvent is set;
        /// otherwise close blocks in Wait.
        /// </summary>
        protected internal abstract void receiveThread();
    }
    #endregion
}
#pragma warning restore IDE1006 // Naming Styles
#pragma warning restore CA1028 // Enum Storage should be Int32
#pragma warning restore CA1401 // P/Invokes should not be visible
