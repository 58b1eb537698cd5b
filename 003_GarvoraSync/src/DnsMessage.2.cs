/*
 * Converts between a DNS message model and DNS wire bytes in both directions. Encode writes the
 * 12-byte header with the four section counts, then the questions, then every record through
 * Writer, which remembers where each name suffix starts so later names can point back to it. Parse
 * copies the input into Reader, reads the same header, questions and sections in the same order,
 * and turns any FormatException into null. Both directions share SplitLabels and Trim, so text
 * names use backslash escapes for dots and backslashes inside a label.
 */
using System.Net;

namespace Garvora.Sync;

// DNS-SD over the location socket (comms.0018.mdns.sd, comms.0019.dns.codec):
// the RFC 6762/6763 wire codec, kept Encode ∘ Parse = id. Name compression is
// encode-only: the writer emits a pointer when it has already written a suffix at
// a 14-bit offset, the reader accepts backward RFC 1035 pointer chains (bounded
// against loops) and re-emits through Write, so round-trip equality holds on the
// parsed model, not the raw bytes.
public sealed record DnsMessage
{
    /// <summary>
    /// Appends big-endian fields to a growable byte list; _names maps a name-suffix key to the
    /// buffer offset where that suffix was first written.
    /// </summary>
    private sealed class Writer
    {
        private readonly List<byte> _buf = new();
        /// <summary>
        /// Keys are each label's UTF-8 bytes in hex, joined by dots, so a label that contains a dot
        /// byte cannot collide with a different split into labels.
        /// </summary>
        private readonly Dictionary<string, int> _names = new(StringComparer.OrdinalIgnoreCase);

        public int Length => _buf.Count;

        public byte[] ToArray() => _buf.ToArray();

        public void U8(byte b) => _buf.Add(b);

        /// <summary>
        /// High byte first, so 0x1234 becomes 0x12 then 0x34.
        /// </summary>
        public void U16(ushort v)
        {
            _buf.Add((byte)(v >> 8));
            _buf.Add((byte)v);
        }

        public void U32(uint v)
        {
            U16((ushort)(v >> 16));
            U16((ushort)v);
        }

        public void Bytes(ReadOnlySpan<byte> b)
        {
            foreach (var x in b) { _buf.Add(x); }
        }

        public void Name(string name)
        {
            var labels = SplitLabels(name);
            // Wire length is each label plus its length byte, plus the final zero byte: "a.local"
            // gives 2 + 6 + 1 = 9.
            if (labels.Sum(l => l.Length + 1) + 1 > 255)
            {
                throw new ArgumentException("dns name too long: " + name);
            }

            // Step i covers the labels from i to the end; if that suffix was written before, one
            // pointer replaces the rest of the name, including the terminator.
            for (var i = 0; i < labels.Count; i++)
            {
                var suffix = string.Join(".", labels.Skip(i)
                    .Select(l => Convert.ToHexString(l)));
                if (_names.TryGetValue(suffix, out var prior))
                {
                    // The top two bits 11 mark a pointer; offsets above 0x3FFF are never stored,
                    // so they fit the 14-bit field.
                    U16((ushort)(0xC000 | prior));
                    return;
                }

                // Suffixes that start past the 14-bit range are written in full and never stored,
                // so later names repeat them.
                if (_buf.Count < 0x3FFF)
                {
                    _names[suffix] = _buf.Count;
                }

                U8((byte)labels[i].Length);
                Bytes(labels[i]);
            }

            // Reached only when no suffix matched; a name with no labels (the root) is just this
            // zero byte.
            U8(0);
        }

        public void Record(DnsRecord r)
        {
            Name(r.Name);
            U16(r.Type);
            // The low 15 bits hold the class; the top bit carries the mDNS cache-flush flag.
            U16((ushort)((r.Class & 0x7FFF) | (r.CacheFlush ? 0x8000 : 0)));
            U32(r.Ttl);
            // A zero rdlength is written first and patched after the rdata, because compressed
            // names make the rdata size known only after writing.
            var lenAt = _buf.Count;
            U16(0);
            var start = _buf.Count;
            switch (r.Type)
            {
                case 12: // PTR: target is a compressed name
                    Name(r.Target ?? throw new ArgumentException("PTR without target"));
                    break;
                case 33: // SRV: priority weight port target
                    U16(r.Priority);
                    U16(r.Weight);
                    U16(r.Port);
                    Name(r.Target ?? throw new ArgumentException("SRV without target"));
                    break;
                case 16: // TXT: length-prefixed strings; empty TXT is one zero byte
                    // An empty TXT list is written as one zero-length string, so its rdlength is
                    // 1.
                    foreach (var s in r.Txt.Count == 0 ? new[] { Array.Empty<byte>() } : r.Txt)
                    {
                        if (s.Length > 255)
                        {
                            throw new ArgumentException("TXT string too long");
                        }

                        U8((byte)s.Length);
                        Bytes(s);
                    }

                    break;
                case 1:
                case 28: // A / AAAA: 4 / 16 address bytes
                    // The byte count follows the address family (4 or 16); it is not checked
                    // against the record type.
                    Bytes((r.Address ?? throw new ArgumentException("address record without address"))
                        .GetAddressBytes());
                    break;
                default: // opaque round-trip
                    Bytes(r.Raw);
                    break;
            }

            // Patches the placeholder big-endian with the measured rdata size.
            var len = _buf.Count - start;
            _buf[lenAt] = (byte)(len >> 8);
            _buf[lenAt + 1] = (byte)len;
        }
    }

    /// <summary>
    /// Turns a text name into UTF-8 label bytes: trailing dots are dropped, a backslash takes the
    /// next character literally, and an unescaped dot splits labels, so "a\.b.local" gives "a.b"
    /// and "local".
    /// </summary>
    private static List<byte[]> SplitLabels(string name)
    {
        var labels = new List<byte[]>();
        var cur = new System.Text.StringBuilder();
        var trimmed = Trim(name);
        for (var i = 0; i < trimmed.Length; i++)
        {
            var ch = trimmed[i];
            if (ch == '\\' && i + 1 < trimmed.Length)
            {
                cur.Append(trimmed[++i]); // escaped dot / backslash (RFC 1035 §5.1)
            }
            else if (ch == '.')
            {
                labels.Add(System.Text.Encoding.UTF8.GetBytes(cur.ToString()));
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }

        // An empty name yields no labels (the root) rather than one empty label.
        if (cur.Length > 0 || labels.Count > 0)
        {
            labels.Add(System.Text.Encoding.UTF8.GetBytes(cur.ToString()));
        }

        foreach (var l in labels)
        {
            // Empty labels such as those in "a..b", and labels over 63 UTF-8 bytes, are rejected.
            if (l.Length > 63 || l.Length == 0)
            {
                throw new ArgumentException("bad dns label in '" + name + "'");
            }
        }

        return labels;
    }

    /// <summary>
    /// Reads big-endian fields from a cursor; every bounds failure is a FormatException, which
    /// Parse turns into null.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] data;
        private int _pos;

        public Reader(byte[] data) => this.data = data;

        private void Need(int n)
        {
            if (n < 0 || _pos + n > data.Length)
            {
                throw new FormatException("dns: truncated");
            }
        }

        public byte U8() { Need(1); return data[_pos++]; }

        public ushort U16()
        {
            Need(2);
            var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(_pos));
            _pos += 2;
            return v;
        }

        public uint U32()
        {
            Need(4);
            var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_pos));
            _pos += 4;
            return v;
        }

        public byte[] Take(int n)
        {
            Need(n);
            var r = data.AsSpan(_pos, n).ToArray();
            _pos += n;
            return r;
        }

        // RFC 1035 §4.1.4 pointer decompression; backward-only pointers (an RFC
        // forward reference is the classic infinite-loop vector) and a follow cap.
        public string Name()
        {
            // at walks the labels and follows pointers, while _pos moves only past the bytes
            // stored in place: up to the first pointer's two bytes, or past the terminator if no
            // pointer occurred.
            var sb = new System.Text.StringBuilder();
            var at = _pos;
            var resumed = false;
            var follows = 0;
            var total = 0;
            while (true)
            {
                if (at >= data.Length)
                {
                    throw new FormatException("dns: name out of bounds");
                }

                var b = data[at];
                if ((b & 0xC0) == 0xC0)
                {
                    if (at + 1 >= data.Length)
                    {
                        throw new FormatException("dns: pointer out of bounds");
                    }

                    var target = ((b & 0x3F) << 8) | data[at + 1];
                    if (!resumed)
                    {
                        _pos = at + 2; // cursor lands right after the first pointer
                    }

                    resumed = true;
                    // Each pointer must target an offset before itself, and at most 32 jumps are
                    // allowed, which bounds the walk even if pointers chain.
                    if (target >= at || ++follows > 32)
                    {
                        throw new FormatException("dns: bad compression pointer");
                    }

                    at = target;
                    continue;
                }

                if ((b & 0xC0) != 0)
                {
                    throw new FormatException("dns: reserved label type");
                }

                if (b == 0)
                {
                    if (!resumed)
                    {
                        _pos = at + 1;
                    }

                    break;
                }

                if (at + 1 + b > data.Length)
                {
                    throw new FormatException("dns: label out of bounds");
                }

                // The 255-byte cap counts labels reached through pointers as well.
                total += b + 1;
                if (total > 255)
                {
                    throw new FormatException("dns: name too long");
                }

                var lab = System.Text.Encoding.UTF8.GetString(data, at + 1, b);
                if (sb.Length > 0)
                {
                    sb.Append('.');
                }

                // Dots and backslashes inside a label are escaped again, so SplitLabels on the
                // result yields the same labels.
                foreach (var ch in lab)
                {
                    if (ch is '.' or '\\')
                    {
                        sb.Append('\\');
                    }

                    sb.Append(ch);
                }

                at += 1 + b;
                continue;
            }

            return sb.ToString();
        }

        public List<DnsRecord> Records(int count)
        {
            // Initial capacity is capped at 64 so a large header count does not preallocate;
            // missing records still fail in Need.
            var list = new List<DnsRecord>(Math.Min(count, 64));
            for (var i = 0; i < count; i++)
            {
                list.Add(Record());
            }

            return list;
        }

        private DnsRecord Record()
        {
            var name = Name();
            var type = U16();
            var cls = U16();
            var ttl = U32();
            var rdlen = U16();
            // Checks that the whole rdata is present before decoding; end marks where the decoder
            // must stop.
            Need(rdlen);
            var end = _pos + rdlen;
            var r = new DnsRecord { Name = name, Type = type, Class = (ushort)(cls & 0x7FFF), CacheFlush = (cls & 0x8000) != 0, Ttl = ttl };
            switch (type)
            {
                case 12: // PTR
                    // A PTR target may point anywhere earlier in the message; only the cursor
                    // inside the rdata is checked against end.
                    r = r with { Target = Name() };
                    break;
                case 33: // SRV
                {
                    var pri = U16();
                    var w = U16();
                    var port = U16();
                    r = r with { Priority = pri, Weight = w, Port = port, Target = Name() };
                    break;
                }

                case 16: // TXT
                {
                    var strings = new List<byte[]>();
                    while (_pos < end)
                    {
                        var sl = U8();
                        // Each TXT string must end within this record's rdata.
                        if (_pos + sl > end)
                        {
                            throw new FormatException("dns: txt string out of rdata");
                        }

                        strings.Add(Take(sl));
                    }

                    r = r with { Txt = strings };
                    break;
                }

                case 1: // A
                    if (rdlen != 4)
                    {
                        throw new FormatException("dns: bad A length");
                    }

                    r = r with { Address = new IPAddress(Take(4)) };
                    break;
                case 28: // AAAA
                    if (rdlen != 16)
                    {
                        throw new FormatException("dns: bad AAAA length");
                    }

                    r = r with { Address = new IPAddress(Take(16)) };
                    break;
                default:
                    r = r with { Raw = Take(rdlen) };
                    break;
            }

            // Each type must consume exactly rdlength bytes; extra or too few bytes, such as a PTR
            // followed by padding, reject the message.
            if (_pos != end)
            {
                throw new FormatException("dns: rdata length mismatch");
            }

            return r;
        }
    }

    /// <summary>
    /// QR (response) and AA (authoritative answer) bits of the header flags word.
    /// </summary>
    public const ushort FlagResponse = 0x8000;
    public const ushort FlagAuthoritative = 0x0400;

    public ushort Id { get; init; }
    public ushort Flags { get; init; }
    public IReadOnlyList<DnsQuestion> Questions { get; init; } = Array.Empty<DnsQuestion>();
    public IReadOnlyList<DnsRecord> Answers { get; init; } = Array.Empty<DnsRecord>();
    public IReadOnlyList<DnsRecord> Authorities { get; init; } = Array.Empty<DnsRecord>();
    public IReadOnlyList<DnsRecord> Additionals { get; init; } = Array.Empty<DnsRecord>();

    public bool IsResponse => (Flags & FlagResponse) != 0;

    /// <summary>DNS name equality: case-insensitive, trailing dot agnostic.</summary>
    public static bool SameName(string a, string b) =>
        string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes empty, then trailing dots are removed, so "local." and "local" compare equal.
    /// </summary>
    private static string Trim(string s) => (s ?? "").TrimEnd('.');

    // --- encode -----------------------------------------------------------------

    public byte[] Encode()
    {
        var w = new Writer();
        w.U16(Id);
        w.U16(Flags);
        // Counts are cast to 16 bits to fit the header fields.
        w.U16((ushort)Questions.Count);
        w.U16((ushort)Answers.Count);
        w.U16((ushort)Authorities.Count);
        w.U16((ushort)Additionals.Count);
        foreach (var q in Questions)
        {
            w.Name(q.Name);
            w.U16(q.Type);
            w.U16((ushort)((q.Class & 0x7FFF) | (q.UnicastResponse ? 0x8000 : 0)));
        }

        // Sections are written back to back in answer, authority, additional order, which Parse
        // relies on with the header counts.
        foreach (var r in Answers.Concat(Authorities).Concat(Additionals))
        {
            w.Record(r);
        }

        return w.ToArray();
    }

    // --- parse (malformed → null) -----------------------------------------------

    public static DnsMessage? Parse(ReadOnlySpan<byte> data)
    {
        try
        {
            // The span is copied because Reader keeps the array as a field across calls.
            var r = new Reader(data.ToArray());
            var id = r.U16();
            var flags = r.U16();
            var qd = r.U16();
            var an = r.U16();
            var ns = r.U16();
            var ar = r.U16();
            var q = new List<DnsQuestion>(Math.Min(qd, 64));
            for (var i = 0; i < qd; i++)
            {
                var name = r.Name();
                var type = r.U16();
                var cls = r.U16();
                // The top class bit is the mDNS unicast-response flag; the low 15 bits are the
                // class.
                q.Add(new DnsQuestion(name, type, (cls & 0x8000) != 0, (ushort)(cls & 0x7FFF)));
            }

            var ans = r.Records(an);
            var auth = r.Records(ns);
            var add = r.Records(ar);
            return new DnsMessage { Id = id, Flags = flags, Questions = q, Answers = ans, Authorities = auth, Additionals = add };
        }
        catch (FormatException)
        {
            // Only FormatException maps to null; any other exception reaches the caller.
            return null;
        }
    }
}
