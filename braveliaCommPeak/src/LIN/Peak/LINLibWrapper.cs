/*
 * Binds the functions exported by plinApi.dll to delegates and drives one LIN client in master
 * mode. open registers a client named "Master", connects it to the configured hardware, and
 * initialises that hardware as master at the configured baud rate. Any failure after registration
 * calls close and throws CANConfigException. Two fields hold the shared state: a nonzero
 * mLINHandle means a client is registered, and an mHardware other than Undefined means hardware is
 * connected. send and receive check mHardware first.
 */
using System;
using System.Runtime.InteropServices;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace bravelia.Comm.LIN.Peak
{
    internal sealed class LINLibWrapper : DLLWrapper
    {
        #region Structure
        /// <summary>
        /// Pack = 1 lays the fields out in declaration order with no padding, so that order must
        /// not change. Data carries the payload as one ulong built by CANProvider.getDataFromArray,
        /// and Length keeps the original byte count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct MsgTX
        {
            public MsgTX(byte frameId, byte[] data, Direction direction = Direction.Publisher, ChecksumType checksumType = ChecksumType.Auto)
            {
                FrameId = frameId;
                Data = CANProvider.getDataFromArray(data);
                Length = (byte)data.Length;
                Direction = direction;
                ChecksumType = checksumType;
                Checksum = 0; // Calculated by Peak
            }
            byte FrameId;
            byte Length;
            Direction Direction;
            ChecksumType ChecksumType;
            ulong Data;
            byte Checksum;
        }
        /// <summary>
        /// Receive-side layout with the same packing rule, passed by ref to the bound Read
        /// function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct MsgRX
        {
            MsgType Type;
            byte FrameId;
            byte Length;
            Direction Direction;
            ChecksumType ChecksumType;
            ulong Data;
            byte Checksum;
            MsgErrors ErrorFlags;
            ulong TimeStamp;
            uint Handle;
        }
        #endregion

        #region Delegates
        /// <summary>
        /// Each delegate signature must match its native export exactly, because createDelegate
        /// binds by name and the call is not checked against the real export.
        /// </summary>
        private delegate Status pConnectClient(byte hClient, HardwareType hHw);
        private delegate Status pResetClient(byte hClient);
        private delegate Status pRegisterClient(string strName, uint hWnd, ref byte hClient);
        private delegate Status pSetClientParam(byte hClient, ClientParam wParam, uint dwValue); // not used in master mode
        private delegate Status pRead(byte hClient, ref MsgRX pMsg);
        private delegate Status pWrite(byte hClient, HardwareType hHw, ref MsgTX pMsg);
        private delegate Status pInitializeHardware(byte hClient, HardwareType hHw, HardwareMode bMode, ushort wBaudrate);
        private delegate Status pCalculateChecksum(byte hClient, ref MsgTX pMsg);
        #endregion

        #region Enums

        private enum Direction : byte
        {
            Disabled = 0x00,
            Publisher = 0x01,
            Subscriber = 0x02,
            SubscriberAutoLength = 0x03,
        }

        private enum ClientParam : ushort
        {
            Name = 0x0001,
            MessagesOnQueue = 0x0002,
            WindowHandle = 0x0003,
            ConnectedHardware = 0x0004,
            TransmittedMessages = 0x0005,
            ReceivedMessages = 0x0006,
            ReceiveStatusFrames = 0x0007,
            OnReceiveEventHandle = 0x0008,
            OnPluginEventHandle = 0x0009
        }

        private enum MsgType : byte
        {
            Standard = 0x00,
            BusSleep = 0x01,
            BusWakeUp = 0x02,
            AutobaudrateTimeOut = 0x03,
            AutobaudrateReply = 0x04,
            Overrun = 0x05,
            QueueOverrun = 0x06,
            ClientQueueOverrun = 0x07,
        };

        private enum ChecksumType : byte
        {
            Custom = 0x00,
            Classic = 0x01,
            Enhanced = 0x02,
            Auto = 0x03,
        }

        [Flags]
        private enum MsgErrors
        {
            NONE = 0x0000,
            INCONSISTENT_SYNC = 0x0001,
            ID_PARITY_BIT0 = 0x0002,
            ID_PARITY_BIT1 = 0x0004,
            SLAVE_NOT_RESPONDING = 0x0008,
            TIMEOUT = 0x0010,
            CHECKSUM = 0x0020,
            GND_SHORT = 0x0040,
            VBAT_SHORT = 0x0080,
            SLOT_DELAY = 0x0100,
            OTHER_RESPONSE = 0x0200
        }

        /// <summary>
        /// The code compares results only against OK, so every other value counts as failure.
        /// </summary>
        private enum Status : uint
        {
            OK = 0x00000,
            XmtQueueFull = 0x00001,
            IllegalPeriod = 0x00002,
            RcvQueueEmpty = 0x00003,
            IllegalChecksumType = 0x00004,
            IllegalHardware = 0x00005,
            IllegalClient = 0x00006,
            WrongParameterType = 0x00007,
            WrongParameterValue = 0x00008,
            IllegalDirection = 0x00009,
            IllegalLength = 0x0000A,
            IllegalBaudrate = 0x0000B,
            IllegalFrameID = 0x0000C,
            BufferInsufficient = 0x0000D,
            IllegalScheduleNo = 0x0000E,
            IllegalSlotCount = 0x0000F,
            IllegalIndex = 0x00010,
            IllegalRange = 0x00011,
            OutOfResource = 0x003E9,
            ManagerNotLoaded = 0x003EA,
            ManagerNotResponding = 0x003EB,
            MemoryAccess = 0x003EC,
            NotImplemented = 0xFFFE,
            Unknown = 0xFFFF,
        }

        private enum HardwareMode : byte
        {
            None = 0x00,
            Slave = 0x01,
            Master = 0x02,
        }

        #endregion

        private LINConfiguration mConfig;
        /// <summary>
        /// 0 means no client is registered; open and close both test this to decide whether to act.
        /// </summary>
        private byte mLINHandle;
        private HardwareType mHardware;

        private readonly pConnectClient ConnectClient;
        /// <summary>
        /// DisconnectClient and RemoveClient reuse the connect and reset delegate types because
        /// their exports take the same parameters.
        /// </summary>
        private readonly pConnectClient DisconnectClient;
        private readonly pResetClient ResetClient;
        private readonly pResetClient RemoveClient;
        private readonly pRegisterClient RegisterClient;
        private readonly pSetClientParam SetClientParam;
        private readonly pRead Read;
        private readonly pWrite Write;
        private readonly pInitializeHardware InitializeHardware;
        private readonly pCalculateChecksum CalculateChecksum;

        /// <summary>
        /// All exports are bound here at construction, before any open.
        /// </summary>
        internal LINLibWrapper() : base("plinApi.dll")
        {
            // Get functions pointers
            ConnectClient = createDelegate<pConnectClient>("LIN_ConnectClient");
            DisconnectClient = createDelegate<pConnectClient>("LIN_DisconnectClient");
            ResetClient = createDelegate<pResetClient>("LIN_ResetClient");
            RemoveClient = createDelegate<pResetClient>("LIN_RemoveClient");
            RegisterClient = createDelegate<pRegisterClient>("LIN_RegisterClient");
            SetClientParam = createDelegate<pSetClientParam>("LIN_SetClientParam");
            Read = createDelegate<pRead>("LIN_Read");
            Write = createDelegate<pWrite>("LIN_Write");
            InitializeHardware = createDelegate<pInitializeHardware>("LIN_InitializeHardware");
            CalculateChecksum = createDelegate<pCalculateChecksum>("LIN_CalculateChecksum");
        }
        internal bool open(LINConfiguration config)
        {
            // A second open while a client is registered returns true at once and does not apply
            // the new config.
            if (mLINHandle != 0)
                return true;

            mConfig = config;

            // The handle is reset to 0 on failure, so a later close does nothing and the next open
            // tries to register again.
            if (RegisterClient("Master", 0, ref mLINHandle) != Status.OK)
            { mLINHandle = 0; throw new CANConfigException(mConfig.BusId, $"Failed to register client"); }
            // close runs here before mHardware is assigned in this call, so it removes the client
            // and zeroes the handle.
            if (ConnectClient(mLINHandle, (HardwareType)(ushort)config.HardwareType) != Status.OK)
            { close(); throw new CANConfigException(mConfig.BusId, $"Failed to connect client on {(HardwareType)(ushort)config.HardwareType}"); }
            // mHardware is set only after the connect succeeds, so a failed InitializeHardware
            // makes close both disconnect and remove the client.
            mHardware = (HardwareType)((ushort)config.HardwareType);
            // Initialise hardware baudrate
            if (InitializeHardware(mLINHandle, mHardware, HardwareMode.Master, config.Baudrate) != Status.OK)
            { close(); throw new CANConfigException(mConfig.BusId, $"Failed to initialise hardware with Baudrate={config.Baudrate}"); }

            return true;
        }
        internal bool close()
        {
            // Closing without a registered client is a no-op that still returns true.
            if (mLINHandle == 0)
                return true;

            // The client is disconnected only if hardware was connected. Resetting mHardware to
            // Undefined then makes send and receive refuse to act.
            if (mHardware != HardwareType.Undefined)
            {
                DisconnectClient(mLINHandle, mHardware);
                mHardware = HardwareType.Undefined;
            }
            // The statuses of RemoveClient and DisconnectClient are ignored; close always returns
            // true and zeroes the handle so that open can register again.
            RemoveClient(mLINHandle);
            mLINHandle = 0;
            return true;
        }
        /// <summary>
        /// Only Classic and Enhanced are mapped. Any other value throws NotSupportedException,
        /// which propagates out of send.
        /// </summary>
        private static ChecksumType toPeakChecksum(bravelia.Comm.LIN.ChecksumType ct)
        {
            switch (ct)
            {
                case bravelia.Comm.LIN.ChecksumType.Classic:
                    return ChecksumType.Classic;
                case bravelia.Comm.LIN.ChecksumType.Enhanced:
                    return ChecksumType.Enhanced;
                default:
                    break;
            }
            throw new NotSupportedException(ct.ToString());
        }
        /// <summary>
        /// Returns 0 when no hardware is connected or Write fails, and data.Length on success. The
        /// status of CalculateChecksum is ignored, since the checksum is filled into lin_msg before
        /// Write.
        /// </summary>
        internal int send(byte id, byte[] data, bravelia.Comm.LIN.ChecksumType ct)
        {
            if (mHardware == HardwareType.Undefined)
                return 0;

            MsgTX lin_msg = new MsgTX(id, data, Direction.Publisher, toPeakChecksum(ct));

            CalculateChecksum(mLINHandle, ref lin_msg); // calc
            if (Write(mLINHandle, mHardware, ref lin_msg) != Status.OK) // write
                return 0;

            return data.Length;
        }
        /// <summary>
        /// Returns false with a null frame while no hardware is connected.
        /// </summary>
        internal bool receive(out LINFrame frame)
        {
            frame = null;
            if (mHardware == HardwareType.Undefined)
                return false;

            return true;
        }

        /// <summary>
        /// close runs first because it still calls native functions through the bound delegates.
        /// </summary>
        public override void Dispose()
        {
            close();
            base.Dispose();
        }
    }
}
