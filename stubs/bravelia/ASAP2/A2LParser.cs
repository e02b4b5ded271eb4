// Stand-in for the third-party bravelia library: the ASAP2 (A2L) parser. It reads only PROJECT, MODULE,
// MOD_COMMON byte order, MOD_PAR memory segments, CHARACTERISTIC (VALUE, VAL_BLK, ASCII) with their
// RECORD_LAYOUT and COMPU_METHOD, and IF_DATA XCP; that is what the DCS's XcpUtilities, EcuCharacteristic and
// EcuCharacteristicService read. Written from those callers only.
using System.Globalization;
using System.Text;
using bravelia.ASAP2.XCP;

namespace bravelia.ASAP2
{
    public sealed class A2LParser : IDisposable
    {
        private sealed class Block(string kind)
        {
            public readonly string Kind = kind;
            public readonly List<string> Args = new();
            public readonly List<Block> Children = new();
            public IEnumerable<Block> All(string kind) => Children.Where(x => x.Kind == kind);
        }

        public A2LPROJECT? Project { get; private set; }

        /// <summary>
        /// Reads an A2L text; false if it is malformed or holds no PROJECT with a MODULE. The caller passes
        /// (stream, false, null, false); this stand-in reads none of the three options.
        /// </summary>
        public bool parse(Stream stream, bool option1, object? option2, bool option3)
        {
            try
            {
                var root = new Block("");
                var stack = new Stack<Block>();
                stack.Push(root);
                using var tokens = Tokens(new StreamReader(stream).ReadToEnd()).GetEnumerator();
                while (tokens.MoveNext())
                {
                    if (tokens.Current == "/begin" && tokens.MoveNext())
                    {
                        var block = new Block(tokens.Current);
                        stack.Peek().Children.Add(block);
                        stack.Push(block);
                    }
                    else if (tokens.Current == "/end" && tokens.MoveNext())
                        stack.Pop();
                    else
                        stack.Peek().Args.Add(tokens.Current);
                }
                var project = root.All("PROJECT").Single();
                Project = new A2LPROJECT { Name = project.Args[0] };
                foreach (var module in project.All("MODULE"))
                    Module(Project, module);
                return Project.getNode<A2LMODULE>(false) != null;
            }
            catch (Exception)
            {
                Project = null;
                return false;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>Words and strings; a string keeps a leading quote so that it never matches a keyword.</summary>
        private static IEnumerable<string> Tokens(string text)
        {
            for (int i = 0, n = text.Length; i < n;)
            {
                if (char.IsWhiteSpace(text[i]))
                    i++;
                else if (text[i] == '/' && i + 1 < n && text[i + 1] is '*' or '/')
                {
                    var end = text[i + 1] == '*' ? text.IndexOf("*/", i + 2, StringComparison.Ordinal) : text.IndexOf('\n', i);
                    i = end < 0 ? n : end + (text[i + 1] == '*' ? 2 : 0);
                }
                else if (text[i] == '"')
                {
                    var sb = new StringBuilder("\"");
                    for (i++; i < n && !(text[i] == '"' && (i + 1 == n || text[i + 1] != '"')); i++)
                        sb.Append(text[i] is '\\' or '"' && i + 1 < n ? text[++i] : text[i]);
                    i++;
                    yield return sb.ToString();
                }
                else
                {
                    var start = i;
                    while (i < n && !char.IsWhiteSpace(text[i]) && text[i] != '"')
                        i++;
                    yield return text[start..i];
                }
            }
        }

        private static string Str(string token) => token.TrimStart('"');

        private static double Num(string token) => token.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt64(token[2..], 16)
            : double.Parse(token, CultureInfo.InvariantCulture);

        /// <summary>The argument offset places after a keyword, searched from argument index from on.</summary>
        private static string? Opt(Block block, string keyword, int from, int offset = 1)
        {
            var i = block.Args.IndexOf(keyword, from);
            return i < 0 || i + offset >= block.Args.Count ? null : block.Args[i + offset];
        }

        private static void Module(A2LPROJECT project, Block block)
        {
            var module = project.add(new A2LMODULE { Name = block.Args[0] });
            var layouts = block.All("RECORD_LAYOUT").ToDictionary(x => x.Args[0], x => Opt(x, "FNC_VALUES", 1, 2) ?? "UBYTE");
            var methods = block.All("COMPU_METHOD").ToDictionary(x => x.Args[0]);
            var bigEndian = block.All("MOD_COMMON").Any(x => Opt(x, "BYTE_ORDER", 0) == "MSB_FIRST");

            foreach (var s in block.All("MOD_PAR").SelectMany(x => x.All("MEMORY_SEGMENT")))
                module.Segments.Add(((long)Num(s.Args[5]), (uint)Num(s.Args[6]),
                    Enum.TryParse<MEMORYPRG_TYPE>(s.Args[3], out var type) ? type : MEMORYPRG_TYPE.RAM, s.Args[2] == "DATA"));

            foreach (var c in block.All("CHARACTERISTIC"))
            {
                CHAR_TYPE? kind = c.Args[2] switch { "VALUE" => CHAR_TYPE.VAL, "VAL_BLK" => CHAR_TYPE.VALBLK, "ASCII" => CHAR_TYPE.ASCII, _ => null };
                if (kind == null)
                    continue;
                var characteristic = new A2LCHARACTERISTIC
                {
                    Name = c.Args[0], Description = Str(c.Args[1]), CharType = kind.Value, Address = (uint)Num(c.Args[3]),
                    DataType = kind == CHAR_TYPE.ASCII ? "UBYTE" : layouts.GetValueOrDefault(c.Args[4], "UBYTE"),
                    LowerLimitEx = Num(Opt(c, "EXTENDED_LIMITS", 9) ?? c.Args[7]),
                    UpperLimitEx = Num(Opt(c, "EXTENDED_LIMITS", 9, 2) ?? c.Args[8]),
                    ReadOnly = c.Args.IndexOf("READ_ONLY", 9) >= 0,
                    BigEndian = Opt(c, "BYTE_ORDER", 9) is { } order ? order == "MSB_FIRST" : bigEndian,
                    Count = kind == CHAR_TYPE.VAL ? 1 : (int)Num(Opt(c, "NUMBER", 9) ?? "1")
                };
                if (kind != CHAR_TYPE.VAL && c.Args.IndexOf("MATRIX_DIM", 9) is var dim and >= 0)
                    characteristic.Count = c.Args.Skip(dim + 1).TakeWhile(x => char.IsDigit(x[0])).Take(3)
                        .Aggregate(1, (product, x) => product * Math.Max(1, (int)Num(x)));
                if (methods.TryGetValue(c.Args[6], out var method))
                    Conversion(characteristic, method);
                characteristic.Unit = Opt(c, "PHYS_UNIT", 9) is { } unit ? Str(unit) : characteristic.Unit;
                project.CharDict[characteristic.Name] = module.add(characteristic);
            }

            foreach (var xcp in block.All("IF_DATA").Where(x => x.Args.FirstOrDefault() == "XCP"))
                Xcp(module, xcp);
        }

        /// <summary>IDENTICAL, LINEAR, and RAT_FUNC of the linear form (a, d and e zero); others stay identical.</summary>
        private static void Conversion(A2LRECORD_LAYOUT_REF c, Block method)
        {
            c.Unit = Str(method.Args[4]);
            if (method.Args[2] == "LINEAR" && method.Args.IndexOf("COEFFS_LINEAR", 5) is var l and >= 0)
                (c.B, c.C, c.F) = (1, -Num(method.Args[l + 2]), Num(method.Args[l + 1]));
            else if (method.Args[2] == "RAT_FUNC" && method.Args.IndexOf("COEFFS", 5) is var r and >= 0)
                (c.B, c.C, c.F) = (Num(method.Args[r + 2]), Num(method.Args[r + 3]), Num(method.Args[r + 6]));
        }

        private static void Xcp(A2LNODE parent, Block block)
        {
            foreach (var b in block.Children)
            {
                switch (b.Kind)
                {
                    case "PROTOCOL_LAYER":
                        parent.add(new A2LXCP_PROTOCOL_LAYER
                        {
                            Timings = b.Args.Skip(1).Take(7).Select(x => (ushort)Num(x)).ToArray(), MaxCTO = (byte)Num(b.Args[8])
                        });
                        break;
                    case "DAQ":
                        parent.add(new A2LXCP_DAQ());
                        break;
                    case "PGM":
                        var pgm = parent.add(new A2LXCP_PGM());
                        foreach (var s in b.All("SECTOR"))
                            pgm.add(new A2LXCP_SECTOR { Name = Str(s.Args[0]), Address = (uint)Num(s.Args[2]), Length = (uint)Num(s.Args[3]) });
                        break;
                    case "XCP_ON_CAN":
                        uint id(string keyword) => Opt(b, keyword, 0) is { } v ? (uint)Num(v) : 0;
                        Xcp(parent.add(new A2LXCP_ON_CAN
                        {
                            CANIDBroadcast = id("CAN_ID_BROADCAST"), CANIDCmd = id("CAN_ID_MASTER"), CANIDResp = id("CAN_ID_SLAVE")
                        }), b);
                        break;
                }
            }
        }
    }
}
