/*
 * Checks two nested structs of the Vector wrapper, built through their private constructors: the
 * FD configuration made from an explicit bit timing, and the transmit event's flags and length
 * code.
 */
using bravelia.Comm.CAN;
using bravelia.Comm.CAN.Vector;
using static bravelia.Comm.Tests.Private;

namespace bravelia.Comm.Tests;

public class VectorCANTests
{
    private static Type Nested(string name) =>
        typeof(VectorCAN).Assembly.GetType("bravelia.Comm.CAN.Vector.CANLibWrapper+" + name, true)!;

    [Fact]
    public void ExplicitFdTimingReachesTheDriverAsBitRates()
    {
        // At 80 MHz, 80 / (2 * (1 + 63 + 16)) gives 500 kbit/s and 80 / (2 * (1 + 15 + 4)) gives 2
        // Mbit/s, which are the rates expected below.
        var timing = new CANConfiguration.BitRateConfig(80, new(2, 63, 16, 16), new(2, 15, 4, 4), NonISO: true);
        var conf = New(Nested("CANFdConf"), timing);
        Assert.Equal(500_000u, Get(conf, "arbitrationBitRate"));
        Assert.Equal(2_000_000u, Get(conf, "dataBitRate"));
        Assert.Equal((63u, 16u, 15u, 4u), (Get(conf, "tseg1Abr"), Get(conf, "tseg2Abr"), Get(conf, "tseg1Dbr"), Get(conf, "tseg2Dbr")));
        Assert.Equal(8, Convert.ToInt32(Get(conf, "options")));
    }

    [Theory]
    [InlineData(FrameType.DATA_FRAME | FrameType.SHORT_IDENTIFIER_FRAME, 8, 0, 8)]
    [InlineData(FrameType.EDL | FrameType.BRS, 20, 3, 11)]
    [InlineData(FrameType.FD, 64, 1, 15)]
    public void TransmitEventCarriesFdFlagsAndLengthCode(FrameType type, int length, int flags, int dlc)
    {
        // Above 8 bytes the length becomes an FD code: 20 bytes give 11 and 64 give 15.
        var evt = New(Nested("CANTxEvt"), 2u, 0x123u, new byte[length], type);
        Assert.Equal(flags, Convert.ToInt32(Get(evt, "flags")));
        Assert.Equal((byte)dlc, Get(evt, "dlc"));
    }
}
