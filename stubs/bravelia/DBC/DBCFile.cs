// Stand-in for the third-party bravelia library: DBC file parsing (BU_, BO_, SG_ with multiplexing, VAL_)
// and signal decoding of received CAN frames, as the DCS's DbcListener reads them. Written from that caller only.
using System.Globalization;
using System.Text.RegularExpressions;
using bravelia.Comm.CAN;

namespace bravelia.DBC
{
    public sealed class DBCFile
    {
        private static readonly Regex Message = new(@"^BO_\s+(\d+)\s+(\w+)\s*:\s*\d+\s+(\w+)");
        private static readonly Regex Signal = new(
            @"^SG_\s+(\w+)\s*(M|m\d+)?M?\s*:\s*(\d+)\|(\d+)@([01])([+-])\s*\(([^,]+),([^)]+)\)\s*\[([^|]+)\|([^\]]+)\]\s*""([^""]*)""");
        private static readonly Regex Values = new(@"^VAL_\s+(\d+)\s+(\w+)\s+(.*);");
        private static readonly Regex Value = new(@"(-?\d+)\s+""([^""]*)""");

        private Dictionary<uint, MsgType>? mReceivers;

        /// <summary>The transmitting nodes (BU_ and the BO_ transmitters) by name.</summary>
        public Dictionary<string, SourceType> Sources { get; } = new();

        public sealed class SourceType(string name)
        {
            public string Name { get; } = name;
            public List<MsgType> Messages { get; } = new();
        }

        public sealed class MsgType(uint id, string name, SourceType source)
        {
            /// <summary>Bit 31 set for an extended identifier, as in the DBC file and the frames.</summary>
            public uint ID { get; set; } = id;
            public string Name { get; } = name;
            public SourceType Source { get; } = source;
            public List<SignalType> Signals { get; } = new();
        }

        public sealed class SignalType(MsgType msg, string name)
        {
            internal int StartBit, Length;
            internal bool Intel, Signed;
            internal double Factor = 1, Offset;
            /// <summary>The multiplexor value this signal is sent with (mN), null if it is always sent.</summary>
            internal long? MuxValue;
            private long mRaw;

            public MsgType Msg { get; } = msg;
            public string Name { get; } = name;
            public double Min { get; internal set; }
            public double Max { get; internal set; }
            public string Unit { get; internal set; } = string.Empty;
            public IDictionary<long, string>? Enums { get; internal set; }
            /// <summary>True for the multiplexor switch (M) of the message.</summary>
            public bool IsMultiplexSignal { get; internal set; }
            public DateTime LastUpdate { get; private set; }

            public void getRawValue(out long raw, out DateTime lastUpdate) => (raw, lastUpdate) = (mRaw, LastUpdate);

            public double toPhyical() => mRaw * Factor + Offset;

            /// <summary>Takes the signal's bits (Intel: start bit is the LSB; Motorola: the MSB); false if the frame is too short.</summary>
            internal bool decode(byte[] data, DateTime now)
            {
                ulong value = 0;
                for (int i = 0, bit = StartBit; i < Length; i++)
                {
                    var position = Intel ? StartBit + i : bit;
                    if (position / 8 >= data.Length)
                        return false;
                    var b = (ulong)(data[position / 8] >> position % 8) & 1;
                    if (Intel)
                        value |= b << i;
                    else
                    {
                        value = value << 1 | b;
                        bit = bit % 8 == 0 ? bit + 15 : bit - 1;
                    }
                }
                mRaw = Signed && Length is > 0 and < 64 && (value >> Length - 1 & 1) != 0 ? (long)(value | ulong.MaxValue << Length) : (long)value;
                LastUpdate = now;
                return true;
            }
        }

        private SourceType source(string name) =>
            Sources.TryGetValue(name, out var source) ? source : Sources[name] = new SourceType(name);

        public static DBCFile open(Stream stream)
        {
            var dbc = new DBCFile();
            var messages = new Dictionary<uint, MsgType>();
            MsgType? message = null;
            double num(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);
            using var reader = new StreamReader(stream);
            for (string? line; (line = reader.ReadLine()?.Trim()) != null;)
            {
                Match m;
                if (line.StartsWith("BU_:"))
                    foreach (var node in line[4..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        dbc.source(node);
                else if ((m = Message.Match(line)).Success)
                {
                    var source = dbc.source(m.Groups[3].Value);
                    source.Messages.Add(message = messages[uint.Parse(m.Groups[1].Value)] = new MsgType(uint.Parse(m.Groups[1].Value), m.Groups[2].Value, source));
                }
                else if ((m = Signal.Match(line)).Success && message != null)
                    message.Signals.Add(new SignalType(message, m.Groups[1].Value)
                    {
                        IsMultiplexSignal = m.Groups[2].Value == "M",
                        MuxValue = m.Groups[2].Value.StartsWith('m') ? long.Parse(m.Groups[2].Value[1..]) : null,
                        StartBit = int.Parse(m.Groups[3].Value), Length = int.Parse(m.Groups[4].Value),
                        Intel = m.Groups[5].Value == "1", Signed = m.Groups[6].Value == "-",
                        Factor = num(m.Groups[7]), Offset = num(m.Groups[8]), Min = num(m.Groups[9]), Max = num(m.Groups[10]),
                        Unit = m.Groups[11].Value
                    });
                else if ((m = Values.Match(line)).Success &&
                         messages.TryGetValue(uint.Parse(m.Groups[1].Value), out var owner) &&
                         owner.Signals.FirstOrDefault(x => x.Name == m.Groups[2].Value) is { } signal)
                    signal.Enums = Value.Matches(m.Groups[3].Value).ToDictionary(x => long.Parse(x.Groups[1].Value), x => x.Groups[2].Value);
            }
            return dbc;
        }

        /// <summary>Decodes a frame into its message's signals; false if no message has the frame's ID.</summary>
        public bool onCANReceived(CANFrame frame, out MsgType msg)
        {
            var receivers = mReceivers ??= Sources.Values.SelectMany(x => x.Messages)
                .GroupBy(x => x.ID).ToDictionary(x => x.Key, x => x.First());
            if (!receivers.TryGetValue(frame.ID, out msg!))
                return false;
            var now = DateTime.Now;
            var mux = msg.Signals.FirstOrDefault(x => x.IsMultiplexSignal);
            long? muxValue = null;
            if (mux != null && mux.decode(frame.Data, now))
            {
                mux.getRawValue(out var raw, out _);
                muxValue = raw;
            }
            foreach (var signal in msg.Signals.Where(x => x != mux && (x.MuxValue == null || x.MuxValue == muxValue)))
                signal.decode(frame.Data, now);
            return true;
        }

        /// <summary>Forgets the ID lookup, so message IDs changed since are used.</summary>
        public void resetReceiverCache() => mReceivers = null;
    }
}
