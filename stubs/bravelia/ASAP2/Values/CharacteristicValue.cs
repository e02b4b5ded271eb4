// Stand-in for the third-party bravelia library: characteristic values (ICharValue) decoded from and
// encoded into a memory image, for VALUE, VAL_BLK and ASCII characteristics. Written from the DCS's callers only.
using System.Text;

namespace bravelia.ASAP2
{
    public interface ICharValue
    {
        /// <summary>double for VAL, double[] for VALBLK, string for ASCII; physical values.</summary>
        object Value { get; set; }
        CHAR_TYPE CharType { get; }
        A2LRECORD_LAYOUT_REF Characteristic { get; }
        string Unit { get; }
    }
}

namespace bravelia.ASAP2.Values
{
    public sealed class CharacteristicValue : ICharValue
    {
        private CharacteristicValue(A2LRECORD_LAYOUT_REF characteristic, object value)
        {
            Characteristic = characteristic;
            Value = value;
        }

        public object Value { get; set; }
        public CHAR_TYPE CharType => Characteristic.CharType;
        public A2LRECORD_LAYOUT_REF Characteristic { get; }
        public string Unit => Characteristic.Unit;

        public override string ToString() => Value is double[] values ? string.Join(", ", values) : $"{Value}";

        /// <summary>Decodes the value at the characteristic's address; memory outside the image reads as zeros.</summary>
        public static ICharValue createValue(IDataFile dataFile, A2LRECORD_LAYOUT_REF characteristic)
        {
            var c = characteristic;
            var raw = dataFile.findMemSeg(c.Address)?.getDataBytes(c.Address, (uint)c.getSize()) ?? new byte[c.getSize()];
            object value = c.CharType switch
            {
                CHAR_TYPE.ASCII => Encoding.ASCII.GetString(raw).Split('\0')[0],
                CHAR_TYPE.VAL => ToPhys(c, raw, 0),
                _ => Enumerable.Range(0, c.Count).Select(i => ToPhys(c, raw, i)).ToArray()
            };
            return new CharacteristicValue(c, value);
        }

        /// <summary>Encodes the value into the image at the characteristic's address (rounded and clamped to the data type).</summary>
        public static void setValue(IDataFile dataFile, ICharValue value)
        {
            var c = value.Characteristic;
            var segment = dataFile.findMemSeg(c.Address);
            if (segment == null)
                return;
            var raw = new byte[c.getSize()];
            switch (value.Value)
            {
                case string text:
                    Encoding.ASCII.GetBytes(text).Take(raw.Length).ToArray().CopyTo(raw, 0);
                    break;
                case double number:
                    ToRaw(c, number, raw, 0);
                    break;
                case double[] numbers:
                    for (var i = 0; i < Math.Min(numbers.Length, c.Count); i++)
                        ToRaw(c, numbers[i], raw, i);
                    break;
            }
            segment.setDataBytes(raw, (uint)(c.Address - segment.Address));
        }

        private static double ToPhys(A2LRECORD_LAYOUT_REF c, byte[] raw, int index)
        {
            var size = c.ElementSize;
            var b = raw.AsSpan(index * size, size).ToArray();
            if (c.BigEndian != !BitConverter.IsLittleEndian)
                Array.Reverse(b);
            double x = c.DataType switch
            {
                "UBYTE" => b[0], "SBYTE" => (sbyte)b[0],
                "UWORD" => BitConverter.ToUInt16(b), "SWORD" => BitConverter.ToInt16(b),
                "ULONG" => BitConverter.ToUInt32(b), "SLONG" => BitConverter.ToInt32(b),
                "A_UINT64" => BitConverter.ToUInt64(b), "A_INT64" => BitConverter.ToInt64(b),
                "FLOAT32_IEEE" => BitConverter.ToSingle(b),
                _ => BitConverter.ToDouble(b)
            };
            return (x * c.F - c.C) / c.B;
        }

        private static void ToRaw(A2LRECORD_LAYOUT_REF c, double phys, byte[] raw, int index)
        {
            var x = (c.B * phys + c.C) / c.F;
            double clamp(double min, double max) => Math.Clamp(Math.Round(x), min, max);
            byte[] b = c.DataType switch
            {
                "UBYTE" => [(byte)clamp(0, byte.MaxValue)],
                "SBYTE" => [(byte)(sbyte)clamp(sbyte.MinValue, sbyte.MaxValue)],
                "UWORD" => BitConverter.GetBytes((ushort)clamp(0, ushort.MaxValue)),
                "SWORD" => BitConverter.GetBytes((short)clamp(short.MinValue, short.MaxValue)),
                "ULONG" => BitConverter.GetBytes((uint)clamp(0, uint.MaxValue)),
                "SLONG" => BitConverter.GetBytes((int)clamp(int.MinValue, int.MaxValue)),
                "A_UINT64" => BitConverter.GetBytes((ulong)clamp(0, ulong.MaxValue)),
                "A_INT64" => BitConverter.GetBytes((long)clamp(long.MinValue, long.MaxValue)),
                "FLOAT32_IEEE" => BitConverter.GetBytes((float)x),
                _ => BitConverter.GetBytes(x)
            };
            if (c.BigEndian != !BitConverter.IsLittleEndian)
                Array.Reverse(b);
            b.CopyTo(raw, index * c.ElementSize);
        }
    }
}
