/*
 * Checks the Peak wrapper's private rules through reflection, with no driver loaded. The FD timing
 * strings and the classic BTR0/BTR1 registers it builds must give back the requested rates. Its
 * message structs must place identifier, type, length and payload as expected. The wrapper type is
 * looked up by name when the class is first used, so a missing type throws then.
 */
using System.Collections;
using bravelia.Comm.CAN;
using bravelia.Comm.CAN.Peak;
using static bravelia.Comm.Tests.Private;

namespace bravelia.Comm.Tests;

public class PeakCANTests
{
    private static readonly Type Wrapper = typeof(PeakCAN).Assembly.GetType("bravelia.Comm.CAN.Peak.CANLibWrapper", true)!;
    private static Type Nested(string name) => Wrapper.GetNestedType(name, System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>Rates of the FD timing string: clock / (brp * (1 + tseg1 + tseg2)) for both phases.</summary>
    private static (long Nominal, long Data) Rates(string timing)
    {
        // Only the values are kept, by position: the clock in MHz, then the nominal brp, tseg1 and
        // tseg2, then v[4], which is skipped, then the data-phase brp, tseg1 and tseg2. For
        // example, 80, 2, 63 and 16 give 80 000 000 / (2 * 80) = 500 000.
        var v = timing.Split(',').Select(x => long.Parse(x.Split('=')[1])).ToArray();
        return (v[0] * 1_000_000 / (v[1] * (1 + v[2] + v[3])), v[0] * 1_000_000 / (v[5] * (1 + v[6] + v[7])));
    }

    [Fact]
    public void FdTimingOfEveryTableRateGivesThatRate()
    {
        // Every key of the private rate tables is tried. The casts to long rely on each enum value
        // being its rate in bit/s.
        foreach (CANBaudrate nominal in ((IDictionary)Get(Wrapper, "mBR")!).Keys)
            Assert.Equal((long)nominal, Rates((string)Call(Wrapper, "buildCanFDBaudrate", nominal, CANFDBaudrate.BR2M)!).Nominal);
        foreach (CANFDBaudrate data in ((IDictionary)Get(Wrapper, "mBRFD")!).Keys)
            Assert.Equal((long)data, Rates((string)Call(Wrapper, "buildCanFDBaudrate", CANBaudrate.BR500k, data)!).Data);
    }

    [Fact]
    public void ClassicBtr0Btr1RegistersGiveTheRate()
    {
        const CANBaudrate rate = CANBaudrate.BR500k;
        // BTR0 is the high byte and BTR1 the low byte. At 500 kbit/s a bit is 32 clocks, so brp 0,
        // for instance, needs tseg1 + tseg2 = 13.
        var btr = Convert.ToInt32(Call(Wrapper, "toPeakBaudrate", rate));
        int brp = (btr >> 8) & 0x3F, tseg1 = btr & 0x0F, tseg2 = (btr >> 4) & 0x07;
        // SJA1000 at 16 MHz: a quantum is 2 * (brp + 1) clocks, a bit 3 + tseg1 + tseg2 quanta.
        Assert.Equal((int)rate, 16_000_000 / (2 * (brp + 1) * (3 + tseg1 + tseg2)));
    }

    [Fact]
    public void ClassicRateAboveOneMegabitIsRefused()
    {
        // Call does not wrap exceptions, so the wrapper's own exception reaches Assert.Throws.
        Assert.Throws<NotSupportedException>(() => Call(Wrapper, "toPeakBaudrate", CANBaudrate.BR2M));
    }

    [Theory]
    [InlineData(0x7FFu, 8, 0x7FFu, 0x00)]
    [InlineData(0x80012345u, 3, 0x12345u, 0x02)]
    public void ClassicMessageMovesBit31ToTheExtendedType(uint id, int length, uint wireId, int msgType)
    {
        var data = Enumerable.Range(1, length).Select(i => (byte)i).ToArray();
        // Bit 31 must leave Id and show up as type 0x02, and the payload sits low byte first in
        // the ulong Data.
        var msg = New(Nested("CANMsg"), id, data);
        Assert.Equal(wireId, Get(msg, "Id"));
        Assert.Equal(msgType, Convert.ToInt32(Get(msg, "MsgType")));
        Assert.Equal((byte)length, Get(msg, "Len"));
        Assert.Equal(data, BitConverter.GetBytes((ulong)Get(msg, "Data")!).Take(length));
    }

    [Fact]
    public void FdMessageRoundsTheLengthUpToALengthCode()
    {
        var msg = New(Nested("CANFDMsg"), 0x80000001u, new byte[13]);
        // Above 8 bytes, FD lengths come in steps, so 13 bytes take code 10, which stands for 16.
        Assert.Equal((byte)10, Get(msg, "DLC"));
        Assert.Equal((byte)16, msg.GetType().GetMethod("getLength")!.Invoke(msg, null));
        Assert.Equal(0x02, Convert.ToInt32(Get(msg, "MsgType")));
    }

    [Theory]
    [InlineData(0x0E, true)]
    [InlineData(0x01, false)]
    [InlineData(0x14, false)]
    [InlineData(0x40, false)]
    [InlineData(0x80, false)]
    public void OnlyDataFramesAreReceived(int msgType, bool received)
    {
        // Call matches parameter types exactly, so the int must first become the nested enum.
        Assert.Equal(received, Call(Wrapper, "isDataFrame", Enum.ToObject(Nested("CANMsgType"), msgType)));
    }
}
