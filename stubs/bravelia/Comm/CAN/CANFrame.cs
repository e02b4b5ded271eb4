// Stand-in for the third-party bravelia library: CAN frames, their type flags and the bus configuration
// with its baud-rate enums. Written from the callers in the Peak and Vector providers and the DCS only.
namespace bravelia.Comm.CAN
{
    /// <summary>
    /// Both vendors' names in one set. A classic data frame with a standard identifier has no flag; an
    /// extended identifier is marked by bit 31 of the frame ID, not here. Both asks for FD with bit rate
    /// switching where the channel is opened for FD.
    /// </summary>
    [Flags]
    public enum FrameType
    {
        CC = 0,
        DATA_FRAME = 0,
        SHORT_IDENTIFIER_FRAME = 0,
        FD = 1,
        EDL = FD,
        BRS = 2,
        Both = FD | BRS
    }

    /// <summary>Bit rates in bit/s, the values the drivers take.</summary>
    public enum CANBaudrate : uint
    {
        BR10k = 10_000, BR20k = 20_000, BR50k = 50_000, BR100k = 100_000, BR125k = 125_000, BR250k = 250_000,
        BR500k = 500_000, BR800k = 800_000, BR1M = 1_000_000, BR2M = 2_000_000, BR4M = 4_000_000,
        BR5M = 5_000_000, BR8M = 8_000_000, BR10M = 10_000_000
    }

    /// <summary>Data-phase bit rates in bit/s; Off means classic CAN.</summary>
    public enum CANFDBaudrate : uint
    {
        Off = 0, BR500k = 500_000, BR1M = 1_000_000, BR2M = 2_000_000, BR4M = 4_000_000, BR5M = 5_000_000,
        BR8M = 8_000_000, BR10M = 10_000_000
    }

    public class CANFrame
    {
        public CANFrame(ref string busId, uint id, byte[] data, bool isTx, FrameType type)
            : this(ref busId, id, data, (byte)data.Length, isTx, type)
        {
        }

        /// <summary>The callers read no frame's bus or type; only ID, data and direction are kept.</summary>
        public CANFrame(ref string busId, uint id, byte[] data, byte len, bool isTx, FrameType type)
        {
            ID = id;
            Data = data[..Math.Min(len, data.Length)];
            IsTx = isTx;
        }

        public CANFrame(ref string busId, uint id, ulong data, byte len, bool isTx)
            : this(ref busId, id, BitConverter.GetBytes(data), len, isTx, FrameType.CC)
        {
        }

        /// <summary>Identifier; bit 31 set for an extended (29-bit) identifier.</summary>
        public uint ID { get; }
        public byte[] Data { get; }
        public bool IsTx { get; }
    }

    public class CANConfiguration(int channel, CANBaudrate baudrate, CANFDBaudrate baudrateFD)
    {
        /// <summary>A field, so the frames can take it by reference.</summary>
        public string BusId = string.Empty;
        /// <summary>0-based channel of the adapter.</summary>
        public int Channel { get; } = channel;
        public CANBaudrate Baudrate { get; } = baudrate;
        public CANFDBaudrate BaudrateFD { get; } = baudrateFD;
        public int HardwareType { get; set; }
        /// <summary>Milliseconds to wait for a transmit confirmation; 0 waits for none.</summary>
        public int TxTimeout { get; set; }
        /// <summary>Explicit CAN FD bit timing; it takes priority over the two baud rates.</summary>
        public BitRateConfig? FDBitRateConfig { get; set; }

        public string GetBitRateStr() => BaudrateFD == CANFDBaudrate.Off
            ? $"{(uint)Baudrate} bit/s"
            : $"{(uint)Baudrate}/{(uint)BaudrateFD} bit/s";

        /// <summary>Clock in MHz; each phase's bit rate is Clock / (Brp * (1 + TSeg1 + TSeg2)).</summary>
        public sealed record BitRateConfig(int Clock, BitTiming Nominal, BitTiming Data, bool NonISO = false);

        public readonly record struct BitTiming(int Brp, int TSeg1, int TSeg2, int Sjw);
    }
}
