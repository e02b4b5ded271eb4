/*
 * Wraps the native PCAN-Basic library for one CAN channel. The constructor binds the library's
 * exported functions to delegates. open initializes either classic CAN or CAN FD, registers a
 * driver receive event and starts a background task that drains received frames into a locked
 * queue. The channel handle doubles as the open flag, with 0xFFFF meaning closed, so open, close,
 * send and receive all test it first. Callers send through send, which retries briefly on a full
 * transmit queue, and poll receive after the rxEvent they supplied fires. close and Dispose stop
 * the receive task and discard any frames still queued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace bravelia.Comm.CAN.Peak
{
    /// <summary>
    /// Bus base codes; toPeakHardwareType adds the channel number to one of these to form the
    /// native channel handle, and toCANType maps only ISABUS and DNGBUS to a specific CANType.
    /// </summary>
    public enum PeakHWType : int
    {
        [Description("ISA interface")]
        ISABUS = 0x21,

        [Description("Dongle/LPT interface")]
        DNGBUS = 0x31,

        [Description("PCI interface")]
        PCIBUS = 0x41,

        [Description("USB interface")]
        USBBUS = 0x51,

        [Description("PC Card interface")]
        PCCBUS = 0x61,

        [Description("PCAN Virtual hardware. NOT USED WITHIN PCAN-Basic API")]
        PCAN_VIRTUAL = 0x0701,

        [Description("LAN interface")]
        LANBUS = 0x0801
    }

    internal sealed class CANLibWrapper : DLLWrapper
    {
        /// <summary>
        /// Loads PCANBasic.dll through the base class and binds each native export by its exported
        /// name. rxEvent belongs to the caller, and the receive task sets it after each drain that
        /// queued at least one frame.
        /// </summary>
        internal CANLibWrapper(AutoResetEvent rxEvent) : base("PCANBasic.dll")
        {
            mRxEvent = rxEvent;
            initialize = createDelegate<Initialize>("CAN_Initialize");
            unInitialize = createDelegate<Uninitialize>("CAN_Uninitialize");
            reset = createDelegate<Reset>("CAN_Reset");
            getStatus = createDelegate<GetStatus>("CAN_GetStatus");
            setValue = createDelegate<SetValue>("CAN_SetValue");
            read = createDelegate<Read>("CAN_Read");
            write = createDelegate<Write>("CAN_Write");
            initializeFD = createDelegate<InitializeFD>("CAN_InitializeFD");
            readFD = createDelegate<ReadFD>("CAN_ReadFD");
            writeFD = createDelegate<WriteFD>("CAN_WriteFD");
        }

        /// <summary>
        /// Flags share one byte: send ORs FD and BRS onto STANDARD or EXTENDED, and isDataFrame
        /// rejects any message carrying RTR, ESI, ERRFRAME or STATUS.
        /// </summary>
        [Flags]
        internal enum CANMsgType : byte
        {
            /// <summary>
            /// The PCAN message is a CAN Standard Frame (11-bit identifier)
            /// </summary>
            STANDARD = 0x00,
            /// <summary>
            /// The PCAN message is a CAN Remote-Transfer-Request Frame
            /// </summary>
            RTR = 0x01,
            /// <summary>
            /// The PCAN message is a CAN Extended Frame (29-bit identifier)
            /// </summary>
            EXTENDED = 0x02,
            /// <summary>
            /// The PCAN message represents a flexible datarate frame (CAN-FD)
            /// </summary>
            /// <remarks>Must be used in combination with PCAN_MESSAGE_EXTENDED or PCAN_MESSAGE_STANDARD</remarks>
            FD = 0x04,
            /// <summary>
            /// The CAN-FD message will be represented with bit rate switching
            /// </summary>
            /// <remarks>Must be used in combination with PCAN_MESSAGE_FD</remarks>
            BRS = 0x08,
            /// <summary>
            /// The CAN-FD message will be represented error state indicator (ESI)
            /// </summary>
            /// <remarks>Must be used in combination with PCAN_MESSAGE_FD</remarks>
            ESI = 0x10,
            /// <summary>
            /// The PCAN message represents an error frame
            /// </summary>
            ERRFRAME = 0x40,
            /// <summary>
            /// The PCAN message represents a PCAN status message
            /// </summary>
            STATUS = 0x80,
        }

        /// <summary>
        /// Nine placeholders that buildCanFDBaudrate fills in order: the clock, then four nominal
        /// values, then four data values.
        /// </summary>
        private const string mBRFmt = "f_clock_mhz={0},nom_brp={1},nom_tseg1={2},nom_tseg2={3},nom_sjw={4},data_brp={5},data_tseg1={6},data_tseg2={7},data_sjw={8}";
        /// <summary>
        /// Milliseconds during which send keeps retrying while the transmit queue reports full.
        /// </summary>
        private const int SEND_TIMEOUT = 50;
        /// <summary>
        /// Nominal-phase values for the CAN FD bit rate string, used only when opening in FD mode
        /// without an explicit FDBitRateConfig. Each array fills nom_brp, nom_tseg1, nom_tseg2 and
        /// nom_sjw in that order. A rate missing from this table makes the lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<bravelia.Comm.CAN.CANBaudrate, int[]> mBR = new()
        {
            {bravelia.Comm.CAN.CANBaudrate.BR10k, new [] {16, 248, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR20k, new [] {8, 248, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR50k, new [] {4, 198, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR100k, new [] {2, 198, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR125k, new [] {2, 158, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR250k, new [] {10, 11, 4, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR500k, new [] {5, 11, 4, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR800k, new [] {1, 48, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR1M, new [] {5, 5, 2, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR2M, new [] {4, 3, 1, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR4M, new [] {1, 7, 2, 1 } },
            {bravelia.Comm.CAN.CANBaudrate.BR5M, new [] {1, 5, 2, 2 } },
            {bravelia.Comm.CAN.CANBaudrate.BR8M, new [] {1, 2, 2, 2 } },
            {bravelia.Comm.CAN.CANBaudrate.BR10M, new [] {1, 1, 2, 2 } },
        };

        /// <summary>
        /// Data-phase counterpart of mBR, filling data_brp, data_tseg1, data_tseg2 and data_sjw.
        /// Only seven FD rates are listed, so any other CANFDBaudrate throws on lookup.
        /// </summary>
        private static readonly Dictionary<CANFDBaudrate, int[]> mBRFD = new()
        {
            {CANFDBaudrate.BR500k, new [] {5, 11, 4, 1 } },
            {CANFDBaudrate.BR1M, new [] {5, 5, 2, 1 } },
            {CANFDBaudrate.BR2M, new [] {4, 3, 1, 1 } },
            {CANFDBaudrate.BR4M, new [] {1, 7, 2, 1 } },
            {CANFDBaudrate.BR5M, new [] {1, 5, 2, 2 } },
            {CANFDBaudrate.BR8M, new [] {1, 2, 2, 2 } },
            {CANFDBaudrate.BR10M, new [] {1, 1, 2, 2 } },
        };

        // https://www.peak-system.com/produktcd/Pdf/English/PCAN-USB_Pro_FD_UserManual_eng.pdf
        private enum CANBaudrate : ushort
        {
            /// <summary>
            /// Passed as the Btr0Btr1 argument of the classic Initialize call; toPeakBaudrate
            /// selects among nine of these, from 10k to 1M.
            /// </summary>
            _1M = 0x14,     // 1 MBit/s
            _800K = 0x16,   // 800 kBit/s
            _500K = 0x1C,   // 500 kBit/s
            _250K = 0x11C,  // 250 kBit/s
            _125K = 0x31C,  // 125 kBit/s
            _100K = 0x432F,    // 100 kBit/s
            _95K = 0xC34E,     // 95,238 kBit/s
            _83K = 0x852B,     // 83,333 kBit/s
            _50K = 0x472F,     // 50 kBit/s
            _47K = 0x1414,     // 47,619 kBit/s
            _33K = 0x8B2F,     // 33,333 Bit/s
            _20K = 0x532F,     // 20 kBit/s
            _10K = 0x672F,     // 10 kBit/s
            _5K = 0x7F7F,      // 5 kBit/s
        }

        /// <summary>
        /// Native functions return these codes. send and readFrame compare results for exact
        /// equality, so a value with several bits set matches none of the single cases.
        /// </summary>
        [Flags]
        private enum CANResult : uint
        {
            OK = 0x00000,
            /// <summary>
            /// Xmit-queue is full
            /// </summary>
            XMTFULL = 0x00001,
            /// <summary>
            /// Hardware Rx queue overrun occured
            /// </summary>
            OVERRUN = 0x00002,
            BUSLIGHT = 0x00004,
            /// <summary>
            /// BUS WARNING CAN error occured
            /// </summary>
            BUSWARNING = 0x00008,
            /// <summary>
            /// BUS HEAVY CAN error occured
            /// </summary>
            BUSHEAVY = 0x00008,
            /// <summary>
            /// The controller is in BUS-PASSIVE mode 
            /// </summary>
            BUSPASSIVE = 0x40000,
            /// <summary>
            /// BUS OFF CAN error occured
            /// </summary>
            BUSOFF = 0x00010,
            ANYBUSERR = (BUSLIGHT | BUSWARNING | BUSPASSIVE | BUSOFF),
            /// <summary>
            /// Receive-queue is empty
            /// </summary>
            QRCVEMPTY = 0x00020,
            /// <summary>
            /// Receive-queue was overrun
            /// </summary>
            QOVERRUN = 0x00040,
            /// <summary>
            /// Xmit-queue is full
            /// </summary>
            QXMTFULL = 0x00080,
            /// <summary>
            /// Test of registers failed
            /// </summary>
            REGTEST = 0x00100,
            /// <summary>
            /// Driver not loaded
            /// </summary>
            NODRIVER = 0x00200,
            /// <summary>
            /// Hardware already in use
            /// </summary>
            HWINUSE = 0x00400,
            /// <summary>
            /// The network is already in use
            /// </summary>
            NETINUSE = 0x00800,
            /// <summary>
            /// Illegale Hardware Nummer
            /// </summary>
            ILLHW = 0x01400,
            /// <summary>
            /// Illegale Network Nummer
            /// </summary>
            ILLNET = 0x01800,
            /// <summary>
            /// Illegale Clientnummer
            /// </summary>
            ILLCLIENT = 0x01C00,
            /// <summary>
            /// The Hardware Nummer is unknown 
            /// </summary>
            ILLHANDLE = 0X01C00,  // ILLHW+ILLNET+ILLCLIENT,
            /// <summary>
            /// Resource (FIFO, Client, timeout) cannot be created 
            /// </summary>
            RESOURCE = 0x02000,
            /// <summary>
            /// The operation cannot be executed with this parameter
            /// </summary>
            ILLPARAMTYPE = 0x04000,
            /// <summary>
            /// An error occurred, while setting this parameter. Current value is out of range.
            /// </summary>
            ILLPARAMVAL = 0x08000,
            /// <summary>
            /// Unknown Error
            /// </summary>
            UNKNOWN = 0x10000,
            /// <summary>
            /// Invalid data, function, or action 
            /// </summary>
            ILLDATA = 0X20000,
            /// <summary>
            /// CAUTION: Operation carried out, but irregularities were registered
            /// </summary>
            CAUTION = 0x2000000,
            /// <summary>
            /// Channel is not initialized.
            /// </summary>
            INITIALIZE = 0x4000000,
            /// <summary>
            /// Operation not performable.
            /// </summary>
            ILLOPERATION = 0x8000000,
        }

        /// <summary>
        /// Passed as HwType to the classic Initialize call; toCANType only ever yields ISA, DNG or
        /// NotSet.
        /// </summary>
        private enum CANType : byte
        {
            NotSet = 0,
            ISA = 0x01,
            ISA_SJA = 0x09,
            ISA_PHYTEC = 0x04,
            DNG = 0x02,
            DNG_EPP = 0x03,
            DNG_SJA = 0x05,
            DNG_SJA_EPP = 0x06
        }

        /// <summary>
        /// Parameter identifiers for SetValue. open sets ALLOW_ERROR_FRAMES, ALLOW_RTR_FRAMES,
        /// ALLOW_STATUS_FRAMES, BUSOFF_AUTORESET and RECEIVE_EVENT.
        /// </summary>
        private enum CANParam : byte
        {
            /// <summary>
            /// PCAN-Device number                                 
            /// </summary>
            DEVICE_NUMBER = 0x01,
            /// <summary>
            /// Power supply for 5-Volt parameter (on/off)     
            /// </summary>
            _5VOLTS_POWER = 0x02,
            /// <summary>
            /// Windows event parameter for receiving signal of CAN message
            /// </summary>
            RECEIVE_EVENT = 0x03,
            /// <summary>
            /// Message filter parameter (Open/Close/Custom)    
            /// </summary>
            MESSAGE_FILTER = 0x04,
            /// <summary>
            /// Windows version parameter
            /// </summary>
            API_VERSION = 0x05,
            /// <summary>
            /// PCAN-Basic driver version parameter 
            /// </summary>
            CHANNEL_VERSION = 0x06,
            /// <summary>
            /// Bus-off auto-reset mode                     
            /// </summary>
            BUSOFF_AUTORESET = 0x07,
            /// <summary>
            /// Listen-only mode                                
            /// </summary>
            LISTEN_ONLY = 0x08,
            /// <summary>
            /// p_LOG_LOCATION parameter            
            /// </summary>
            LOG_LOCATION = 0x09,
            /// <summary>
            /// Start/Stop (LOG_ACTIVATE/LOG_DEACTIVATE/LOG_ACTIVATE_NEW/LOG_ACTIVATE_APPEND/LOG_ACTIVATE_NEW_BURST/LOG_ACTIVATE_APPEND_BURST) definition log parameter
            /// </summary>
            LOG_STATUS = 0x0A,
            /// <summary>
            /// Configuration definition for logged items (LOG_FUNCTION_DEFAULT/LOG_FUNCTION_ALL ...) log parameter
            /// </summary>
            LOG_CONFIGURE = 0x0B,
            /// <summary>
            /// Add-on for add custom information        
            /// </summary>
            LOG_TEXT = 0x0C,
            CHANNEL_CONDITION = 0x0D,
            HARDWARE_NAME = 0x0E,
            RECEIVE_STATUS = 0x0F,
            CONTROLLER_NUMBER = 0x10,
            TRACE_LOCATION = 0x11,
            TRACE_STATUS = 0x12,
            TRACE_SIZE = 0x13,
            TRACE_CONFIGURE = 0x14,
            CHANNEL_IDENTIFYING = 0x15,
            CHANNEL_FEATURES = 0x16,
            BITRATE_ADAPTING = 0x17,
            BITRATE_INFO = 0x18,
            BITRATE_INFO_FD = 0x19,
            BUSSPEED_NOMINAL = 0x1A,
            BUSSPEED_DATA = 0x1B,
            IP_ADDRESS = 0x1C,
            LAN_SERVICE_STATUS = 0x1D,
            ALLOW_STATUS_FRAMES = 0x1E,
            ALLOW_RTR_FRAMES = 0x1F,
            ALLOW_ERROR_FRAMES = 0x20,
            INTERFRAME_DELAY = 0x21,
            ACCEPTANCE_FILTER_11BIT = 0x22,
            ACCEPTANCE_FILTER_29BIT = 0x23,
            IO_DIGITAL_CONFIGURATION = 0x24,
            IO_DIGITAL_VALUE = 0x25,
            IO_DIGITAL_SET = 0x26,
            IO_DIGITAL_CLEAR = 0x27,
            IO_ANALOG_VALUE = 0x28,
            FIRMWARE_VERSION = 0x29,
            ATTACHED_CHANNELS_COUNT = 0x2A,
            ATTACHED_CHANNELS = 0x2B
        }

        /// <summary>
        /// Pack = 1 removes padding, so Id, MsgType, Len and Data sit at byte offsets 0, 4, 5 and
        /// 6. The result is a 14-byte struct, passed by reference to Write and filled by Read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CANMsg
        {
            /// <summary>
            /// Bit 31 of msgId marks an extended identifier and is stripped by the 29-bit mask. For
            /// example, 0x80000123 gives Id 0x123 with MsgType EXTENDED, while 0x123 stays
            /// STANDARD. Len is data.Length cast to byte, and CANProvider.getDataFromArray packs
            /// the bytes into the 8-byte Data field.
            /// </summary>
            internal CANMsg(uint msgId, byte[] data)
            {
                Id = msgId & 0x1FFFFFFF;
                Len = (byte)data.Length;
                Data = CANProvider.getDataFromArray(data);
                MsgType = CANMsgType.STANDARD;
                if ((msgId & 0x80000000) > 0)
                    MsgType = CANMsgType.EXTENDED;
            }
            internal uint Id;
            internal CANMsgType MsgType;
            internal byte Len;
            internal ulong Data;
        }

        /// <summary>
        /// Same packed layout as CANMsg, but with a DLC code and a 64-byte inline array: offsets 0,
        /// 4, 5 and 6, and 70 bytes in all. The constructor allocates all 64 elements to match
        /// SizeConst.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CANFDMsg
        {
            /// <summary>
            /// Follows the same bit-31 extended rule as CANMsg. The payload is copied into the
            /// front of a zeroed 64-byte buffer, so Buffer.BlockCopy throws ArgumentException for
            /// more than 64 bytes. DLC comes from CANProvider.lengthToDLC.
            /// </summary>
            internal CANFDMsg(uint msgId, byte[] data)
            {
                Id = msgId & 0x1FFFFFFF;
                DLC = CANProvider.lengthToDLC(data.Length);
                Data = new byte[64];
                Buffer.BlockCopy(data, 0, Data, 0, data.Length);
                MsgType = CANMsgType.STANDARD;
                if ((msgId & 0x80000000) > 0)
                    MsgType = CANMsgType.EXTENDED;
            }
            internal uint Id;
            internal CANMsgType MsgType;
            internal byte DLC;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Data;

            /// <summary>
            /// Converts the stored DLC code back to a byte count.
            /// </summary>
            public byte getLength()
            {
                return CANProvider.dlcToLength(DLC);
            }
        }

        /// <summary>
        /// Filled by Read and ReadFD alongside each message; readFrame receives it but does not
        /// pass it on to the CANFrame.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CANTimestamp
        {
            public uint    millis;			// base-value: milliseconds: 0.. 2^32-1
            public ushort  millis_overflow;		// roll-overs of millis
            public ushort  micros;		// microseconds: 0..999
        }

        /// <summary>
        /// Signatures of the native exports bound in the constructor. The out and ref struct
        /// parameters are marshalled as pointers to the packed structs above.
        /// </summary>
        private delegate CANResult GetStatus(ushort Channel);
        private delegate CANResult Initialize(ushort Channel, CANBaudrate Btr0Btr1, CANType HwType, uint IOPort, ushort Interrupt);
        private delegate CANResult InitializeFD(ushort Channel, String CANBitrateFD);
        private delegate CANResult Read(ushort Channel, out CANMsg MessageBuffer, out CANTimestamp TimestampBuffer);
        private delegate CANResult ReadFD(ushort Channel, out CANFDMsg MessageBuffer, out CANTimestamp TimestampBuffer);
        private delegate CANResult Reset(ushort Channel);
        private delegate CANResult SetValue(ushort Channel, CANParam param, ref uint buffer, uint bufferLen);
        private delegate CANResult Uninitialize(ushort Channel);
        private delegate CANResult Write(ushort Channel, ref CANMsg MessageBuffer);
        private delegate CANResult WriteFD(ushort Channel, ref CANFDMsg MessageBuffer);

        /// <summary>
        /// Native channel handle, with 0xFFFF as the closed sentinel. open stores the real handle
        /// only after every initialization step has succeeded.
        /// </summary>
        private ushort mCANHandle = 0xFFFF;
        private CANConfiguration mConfig;
        private readonly AutoResetEvent mRxEvent;
        /// <summary>
        /// Registered with the driver as the RECEIVE_EVENT handle, so the driver signals it on
        /// reception; receiveThread waits on it.
        /// </summary>
        private AutoResetEvent mReceiveEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once close sets it, every later wait in receiveThread returns index 0
        /// until open resets it.
        /// </summary>
        private ManualResetEvent mCancelEvent = new ManualResetEvent(false);
        /// <summary>
        /// Hands frames from the receive task to receive; every access locks on the queue itself.
        /// </summary>
        private readonly Queue<CANFrame> mReceiveBuffer = new();

        /// <summary>
        /// Bound once in the constructor; open tests initializeFD for null before attempting CAN
        /// FD.
        /// </summary>
        private readonly CANLibWrapper.Initialize initialize;
        private readonly CANLibWrapper.Uninitialize unInitialize;
        private readonly CANLibWrapper.GetStatus getStatus;
        private readonly CANLibWrapper.Reset reset;
        private readonly CANLibWrapper.Read read;
        private readonly CANLibWrapper.Write write;
        private readonly CANLibWrapper.InitializeFD initializeFD;
        private readonly CANLibWrapper.ReadFD readFD;
        private readonly CANLibWrapper.WriteFD writeFD;
        private readonly CANLibWrapper.SetValue setValue;

        /// <summary>
        /// Maps the shared baud rate enum to a classic bit timing code. Rates above 1M have no case
        /// here and throw NotSupportedException, which only the non-FD path of open can reach.
        /// </summary>
        private static CANLibWrapper.CANBaudrate toPeakBaudrate(bravelia.Comm.CAN.CANBaudrate baudrate)
        {
            switch (baudrate)
            {
                case bravelia.Comm.CAN.CANBaudrate.BR10k:
                    return CANLibWrapper.CANBaudrate._10K;

                case bravelia.Comm.CAN.CANBaudrate.BR20k:
                    return CANLibWrapper.CANBaudrate._20K;

                case bravelia.Comm.CAN.CANBaudrate.BR50k:
                    return CANLibWrapper.CANBaudrate._50K;

                case bravelia.Comm.CAN.CANBaudrate.BR100k:
                    return CANLibWrapper.CANBaudrate._100K;

                case bravelia.Comm.CAN.CANBaudrate.BR125k:
                    return CANLibWrapper.CANBaudrate._125K;

                case bravelia.Comm.CAN.CANBaudrate.BR250k:
                    return CANLibWrapper.CANBaudrate._250K;

                case bravelia.Comm.CAN.CANBaudrate.BR500k:
                    return CANLibWrapper.CANBaudrate._500K;

                case bravelia.Comm.CAN.CANBaudrate.BR800k:
                    return CANLibWrapper.CANBaudrate._800K;

                case bravelia.Comm.CAN.CANBaudrate.BR1M:
                    return CANLibWrapper.CANBaudrate._1M;

                default:
                    throw new NotSupportedException($"Baudrate '{baudrate}' not supported!");
            }
        }

        /// <summary>
        /// Forms the channel handle by adding the channel to the bus base code; for example, USBBUS
        /// 0x51 with channel 1 gives 0x52.
        /// </summary>
        private static ushort toPeakHardwareType(int hwType, int channel)
        {
            return (ushort)(hwType + channel);
        }

        /// <summary>
        /// Only ISABUS and DNGBUS map to a specific type. Any other value, including a code not
        /// defined in PeakHWType, yields NotSet.
        /// </summary>
        private static CANLibWrapper.CANType toCANType(int hwType)
        {
            switch ((PeakHWType)hwType)
            {
                case PeakHWType.ISABUS:
                    return CANLibWrapper.CANType.ISA;

                case PeakHWType.DNGBUS:
                    return CANLibWrapper.CANType.DNG;

                default:
                    return CANLibWrapper.CANType.NotSet;
            }
        }


        /// <summary>
        /// Builds the FD bit rate string from the two lookup tables with a fixed clock of 40. For
        /// BR500k with FD BR2M the result is
        /// f_clock_mhz=40,nom_brp=5,nom_tseg1=11,nom_tseg2=4,nom_sjw=1,data_brp=4,data_tseg1=3,data_tseg2=1,data_sjw=1.
        /// </summary>
        private static string buildCanFDBaudrate(bravelia.Comm.CAN.CANBaudrate baudrate, CANFDBaudrate fdBaudrate)
        {
            var br = mBR[baudrate];
            var fdbr = mBRFD[fdBaudrate];
            return string.Format(mBRFmt, 40, br[0], br[1], br[2], br[3], fdbr[0], fdbr[1], fdbr[2], fdbr[3]);
        }

        /// <summary>
        /// Builds the same string from explicitly configured timing, taking the clock from the
        /// configuration instead of the fixed 40.
        /// </summary>
        private static string buildCanFDBaudrate(CANConfiguration.BitRateConfig cfg)
        {
            return string.Format(mBRFmt, cfg.Clock,
                cfg.Nominal.Brp, cfg.Nominal.TSeg1, cfg.Nominal.TSeg2, cfg.Nominal.Sjw,
                cfg.Data.Brp, cfg.Data.TSeg1, cfg.Data.TSeg2, cfg.Data.Sjw);
        }

        /// <summary>
        /// Opens the configured channel and starts receiving. It returns true on success or when
        /// already open, and throws otherwise.
        /// </summary>
        internal bool open(CANConfiguration config)
        {
            // When already open, the passed config is ignored and the existing channel is kept.
            if (mCANHandle != 0xFFFF)
                return true;

            mConfig = config;            
            ushort canHandle = toPeakHardwareType(mConfig.HardwareType, mConfig.Channel);
            CANResult result;

            // CAN FD is chosen when either an FD data rate or an explicit FD timing block is
            // configured; the explicit block takes precedence over the table lookup.
            if (mConfig.BaudrateFD != 0 || mConfig.FDBitRateConfig != null)
            {
                // If the FD initialize function was not bound, FD cannot be opened, and the
                // exception names the loaded library file.
                if (initializeFD == null)
                    throw new CANConfigException(mConfig.BusId, $"Peak {Path.GetFileName(FilePath)} does not support CAN FD");

                var baudrateStr = mConfig.FDBitRateConfig != null ?
                    buildCanFDBaudrate(mConfig.FDBitRateConfig) :
                    buildCanFDBaudrate(mConfig.Baudrate, config.BaudrateFD);

                if ((result = initializeFD(canHandle, baudrateStr)) != CANResult.OK)
                    throw new CANConfigException(mConfig.BusId, $"Failed to initialize CAN FD baudrate with {baudrateStr}, result:{result}");
                // Switches send and readFrame to the FD structs and functions for as long as the
                // channel stays open.
                UseCANFD = true;
            }
            else if ((result = initialize(canHandle, toPeakBaudrate(config.Baudrate), toCANType(config.HardwareType), 0, 0)) != CANResult.OK)
            {
                    throw new CANConfigException(mConfig.BusId,
                        $"Failed to open driver (Hardwaretype:{config.HardwareType:X4} Channel:{config.Channel} Baudrate {config.GetBitRateStr()}, result:{result}");
            }

            // A value of 0 switches off error, RTR and status frames; isDataFrame filters these
            // types again on read.
            uint val = 0;
            setValue(canHandle, CANParam.ALLOW_ERROR_FRAMES, ref val, sizeof(UInt32));
            setValue(canHandle, CANParam.ALLOW_RTR_FRAMES, ref val, sizeof(UInt32));
            setValue(canHandle, CANParam.ALLOW_STATUS_FRAMES, ref val, sizeof(UInt32));

            // A value of 1 turns on the bus-off auto-reset mode.
            val = 1;
            setValue(canHandle, CANParam.BUSOFF_AUTORESET, ref val, sizeof(UInt32));

            // Passes the native handle of mReceiveEvent as a 32-bit value so the driver can signal
            // it.
            val = (uint)mReceiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt32();
            if ((result = setValue(canHandle, CANParam.RECEIVE_EVENT, ref val, sizeof(UInt32))) == CANResult.OK)
            {
                mCancelEvent.Reset();
                // Starts receiveThread as a task that is not awaited and runs until mCancelEvent
                // is set.
                Task.Factory.StartNew(() => receiveThread());
            }
            else
            {
                // Releases the already initialized channel before throwing. mCANHandle is still
                // 0xFFFF, so the wrapper stays closed.
                unInitialize(canHandle);
                throw new CANConfigException(mConfig.BusId, $"Failed to set receive event, result:{result}");
            }

            mCANHandle = canHandle;
            return true;
        }

        /// <summary>
        /// Returns true whether or not a channel was open.
        /// </summary>
        internal bool close()
        {
            if (mCANHandle == 0xFFFF)
                return true;

            // Uninitializes the channel, signals the receive task to stop and pauses 10 ms before
            // clearing the queue. Frames still buffered are discarded rather than returned by
            // receive.
            unInitialize(mCANHandle);
            mCancelEvent.Set();
            Thread.Sleep(10);
            lock (mReceiveBuffer)
                mReceiveBuffer.Clear();
            // Resetting the handle and the FD flag lets a later open start over with a new
            // configuration.
            mCANHandle = 0xFFFF;
            UseCANFD = false;
            return true;
        }

        /// <summary>
        /// Sends one frame and returns the number of payload bytes, or 0 on failure or when closed.
        /// canId uses bit 31 for extended identifiers, as in the message structs.
        /// </summary>
        internal int send(uint canId, byte[] data, FrameType type)
        {
            if (mCANHandle == 0xFFFF)
                return 0;

            int tick = Environment.TickCount;
            while (true)
            {
                CANResult result = CANResult.OK;
                // Once the channel is open in FD mode, every frame uses the FD struct; without
                // FrameType.FD it is written with only STANDARD or EXTENDED set.
                if (UseCANFD)
                {
                    var frame = new CANFDMsg(canId, data);
                    if ((type & FrameType.FD) > 0)
                        frame.MsgType |= CANMsgType.FD;
                    if ((type & FrameType.BRS) > 0)
                        frame.MsgType |= CANMsgType.BRS;
                    result = writeFD(mCANHandle, ref frame);
                }
                else
                {
                    var frame = new CANMsg(canId, data);
                    result = write(mCANHandle, ref frame);
                }
                // Only an exact OK or BUSOFF counts as sent, and both return data.Length. Any
                // other code, including several flags combined, returns 0.
                switch (result)
                {
                    case CANResult.OK:
                    case CANResult.BUSOFF:
                        return data.Length;

                    case CANResult.QXMTFULL:
                        // Retries every 1 ms until 50 ms have passed since the first attempt. With
                        // a first tick of 1000, a full queue still retries at 1049 but gives up at
                        // 1050. The int subtraction stays correct across a TickCount wraparound.
                        if (Environment.TickCount - tick < SEND_TIMEOUT)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        break;
                }
                return 0;
            }
        }

        /// <summary>
        /// True only when none of RTR, ESI, ERRFRAME or STATUS is set, so an FD frame carrying the
        /// error state indicator is dropped as well.
        /// </summary>
        private static bool isDataFrame(CANMsgType type)
        {
            return (type & CANMsgType.RTR) == 0 &&
                (type & CANMsgType.ESI) == 0 &&
                (type & CANMsgType.ERRFRAME) == 0 &&
                (type & CANMsgType.STATUS) == 0;
        }

        /// <summary>
        /// Waits on cancel at index 0 and on the driver receive event at index 1. WaitAny returns
        /// the lowest signalled index, so a pending cancel wins over pending data and ends the
        /// loop.
        /// </summary>
        private void receiveThread()
        {
            // The catch swallows any exception, which ends the task silently.
            try
            {
                WaitHandle[] waitHandles = new WaitHandle[] { mCancelEvent, mReceiveEvent };
                int idx;
                while ((idx = WaitHandle.WaitAny(waitHandles)) > 0)
                {
                    if (idx == 1)
                    {
                        // Drains the driver queue until readFrame returns false, then sets
                        // mRxEvent once per batch rather than once per frame.
                        int frameCount = 0;
                        while (readFrame(out var frame))
                        {
                            ++frameCount;
                            lock (mReceiveBuffer)
                                mReceiveBuffer.Enqueue(frame);
                        }
                        if (frameCount > 0)
                            mRxEvent.Set();
                    }

                }
            }
            catch { };
        }

        /// <summary>
        /// Reads one message from the driver and converts it to a CANFrame. It returns false when
        /// the read result is not OK, the payload length is zero or the message is not a data
        /// frame, and any of these also ends the drain loop in receiveThread.
        /// </summary>
        private bool readFrame(out CANFrame frame)
        {
            frame = null;
            if (UseCANFD)
            {
                if (readFD(mCANHandle, out var frameFD, out var timestamp) == CANResult.OK && frameFD.DLC > 0 && isDataFrame(frameFD.MsgType))
                {
                    // Restores bit 31 for extended identifiers, so received IDs follow the same
                    // convention that send accepts.
                    if ((frameFD.MsgType & CANMsgType.EXTENDED) > 0)
                        frameFD.Id = frameFD.Id | 0x80000000;

                    // Translates the FD and BRS message flags into FrameType flags; a classic
                    // frame read in FD mode gets 0.
                    FrameType fdType = 0;
                    if ((frameFD.MsgType & CANMsgType.FD) > 0)
                        fdType |= FrameType.FD;
                    if ((frameFD.MsgType & CANMsgType.BRS) > 0)
                        fdType |= FrameType.BRS;

                    // Passes the whole 64-byte buffer with the length decoded from the DLC.
                    frame = new CANFrame(ref mConfig.BusId, frameFD.Id, frameFD.Data, CANProvider.dlcToLength(frameFD.DLC), false, fdType);
                }
                else
                    return false;
            }
            else
            {
                if (read(mCANHandle, out var msg, out var timestamp) == CANResult.OK &&  msg.Len > 0 && isDataFrame(msg.MsgType)) 
                {
                    if ((msg.MsgType & CANMsgType.EXTENDED) > 0)
                        msg.Id = msg.Id | 0x80000000;

                    // Classic frames pass the packed 8-byte Data value and Len directly.
                    frame = new CANFrame(ref mConfig.BusId, msg.Id, msg.Data, msg.Len, false);
                }
                else
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Non-blocking: dequeues the oldest buffered frame, or returns false when closed or empty.
        /// Callers wait on rxEvent to learn that frames are available.
        /// </summary>
        internal bool receive(out CANFrame frame)
        {
            frame = null;
            if (mCANHandle == 0xFFFF)
                return false;
            lock (mReceiveBuffer)
            {
                if (mReceiveBuffer.Count > 0)
                {
                    frame = mReceiveBuffer.Dequeue();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Set by open on the FD path and cleared by close; send and readFrame switch between
        /// classic and FD structs and functions on it.
        /// </summary>
        internal bool UseCANFD = false;

        /// <summary>
        /// Closes the channel first so the receive task is signalled to stop before its wait
        /// handles are disposed, then calls the base Dispose.
        /// </summary>
        public override void Dispose()
        {
            close();
            mCancelEvent.Dispose();
            mReceiveEvent.Dispose();
            base.Dispose();
        }
    }
}
