/*
 * Encodes and decodes DNS messages as byte arrays: a 12-byte header of id, flags and four section
 * counts, then questions and PTR, SRV, TXT, A/AAAA or raw records. Encode sends the header, the
 * questions and every record through one private Writer, which reuses earlier name suffixes via
 * back pointers and patches each record's rdlength after its data is written. Parse copies the
 * input into a Reader that advances a cursor and follows compression pointers. Any FormatException
 * from truncated or malformed input makes Parse return null. Name escaping is symmetric:
 * SplitLabels reads a backslash as an escape, and Reader.Name escapes literal dots and backslashes
 * found inside labels.
 */
namespace Garvora.Sync;

using System.Buffers.Binary;
using System.Net;
using System.Text;

/// <summary>DNS 消息（RFC 1035），mDNS 用得到的那个子集：编解码 PTR / SRV / TXT / 地址记录。
/// 纯值、不拿 socket：编 / 解全是字节操作，不碰网络但锁包字节格式。</summary>
public sealed record DnsMessage
{
    /// <summary>响应位：查询包清零（RFC 6762）。</summary>
    public const ushort FlagResponse = 0x8000;
    /// <summary>权威位：响应包置位。</summary>
    public const ushort FlagAuthoritative = 0x0400;

    public ushort Id
    {
        get;
        init;
    }

    /// <summary>
    /// Raw 16-bit header flags; IsResponse looks only at bit 0x8000, and the remaining bits are
    /// written and read unchanged.
    /// </summary>
    public ushort Flags
    {
        get;
        init;
    }

    public IReadOnlyList<DnsQuestion> Questions
    {
        get;
        init;
    } = Array.Empty<DnsQuestion>();

    public IReadOnlyList<DnsRecord> Answers
    {
        get;
        init;
    } = Array.Empty<DnsRecord>();

    public IReadOnlyList<DnsRecord> Authorities
    {
        get;
        init;
    } = Array.Empty<DnsRecord>();

    public IReadOnlyList<DnsRecord> Additionals
    {
        get;
        init;
    } = Array.Empty<DnsRecord>();

    public bool IsResponse => (Flags & FlagResponse) != 0;

    ///<summary>名字比对：尾点、大小写都不算区别——编进包时写的多半带尾点，收到的解析后不带。</summary>
    public static bool SameName(string a, string b) => string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes empty and every trailing dot is removed, so "host.local." and "host.local"
    /// compare equal.
    /// </summary>
    private static string Trim(string s) => (s ?? "").TrimEnd('.');

    /// <summary>
    /// A fresh Writer per call means the compression table covers the whole message, including
    /// names inside PTR and SRV rdata. The header counts therefore match the sections written after
    /// them.
    /// </summary>
    public byte[] Encode()
    {
        Writer w = new();
        w.U16(Id);
        w.U16(Flags);
        w.U16((ushort)Questions.Count);
        w.U16((ushort)Answers.Count);
        w.U16((ushort)Authorities.Count);
        w.U16((ushort)Additionals.Count);
        foreach (DnsQuestion q in Questions)
        {
            w.Name(q.Name);
            w.U16(q.Type);
            // 类字段最高位是单播响应（QU）位（RFC 6762 §5.4），类本身只占低 15 bit
            w.U16((ushort)((q.Class & 0x7fffu) | (q.UnicastResponse ? 0x8000u : 0u)));
        }
        // 三节记录按 答复 → 权威 → 附加 的次序连着写
        foreach (DnsRecord r in Answers.Concat(Authorities).Concat(Additionals))
        {
            w.Record(r);
        }
        return w.ToArray();
    }

    ///<summary>把点分名切成标签：\. 是转义的字面点（实例名里可以带点）。</summary>
    private static List<byte[]> SplitLabels(string name)
    {
        // Labels are built from the trimmed name, so "My\.Box._svc.local" becomes three labels:
        // "My.Box", "_svc" and "local".
        List<byte[]> labels = [];
        StringBuilder cur = new();
        string s = Trim(name);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // A backslash copies the next character literally; a lone backslash at the very end
            // has no next character and falls through to be kept as an ordinary character.
            if (c == '\\' && i + 1 < s.Length)
            {
                cur.Append(s[++i]);
            }
            else if (c == '.')
            {
                labels.Add(Encoding.UTF8.GetBytes(cur.ToString()));
                cur.Clear();
            }
            else
            {
                cur.Append(c);
            }
        }
        // An empty name yields no labels, which Writer.Name encodes as just the zero terminator
        // (the root). The last label is added only if text remains or earlier labels exist.
        if (cur.Length > 0 || labels.Count > 0)
        {
            labels.Add(Encoding.UTF8.GetBytes(cur.ToString()));
        }
        foreach (byte[] l in labels)
        {
            // Lengths are counted in UTF-8 bytes. An empty label, as produced by "a..b", is
            // rejected because a zero length byte would end the name early. More than 63 is
            // rejected because the top two bits of a length byte mark pointers.
            if (l.Length is > 63 or 0)
            {
                throw new ArgumentException("bad dns label in '" + name + "'");
            }
        }
        return labels;
    }

    public static DnsMessage? Parse(ReadOnlySpan<byte> data)
    {
        try
        {
            // The span is copied to an array because Reader is a class and keeps its buffer as a
            // field.
            Reader r = new(data.ToArray());
            ushort id = r.U16();
            ushort flags = r.U16();
            int qd = r.U16();
            int an = r.U16();
            int ns = r.U16();
            int ar = r.U16();
            // Capacity is capped at 64 so a large count in the header does not preallocate; the
            // loop still runs qd times and stops with a truncation error if the data runs out.
            List<DnsQuestion> qs = new(Math.Min(qd, 64));
            for (int i = 0; i < qd; i++)
            {
                string name = r.Name();
                ushort type = r.U16();
                ushort cls = r.U16();
                // The top bit of the class field is split out as the unicast-response flag,
                // mirroring Encode.
                qs.Add(new DnsQuestion(name, type, (cls & 0x8000) != 0, (ushort)(cls & 0x7fff)));
            }
            // Sections are read in the same answer, authority, additional order that Encode writes
            // them.
            List<DnsRecord> an1 = r.Records(an),
            ns1 = r.Records(ns),
            ar1 = r.Records(ar);
            return new DnsMessage
            {
                Id = id,
                Flags = flags,
                Questions = qs,
                Answers = an1,
                Authorities = ns1,
                Additionals = ar1
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the message big-endian in a growing list; _names maps a suffix key to the offset of
    /// that suffix's first label length byte.
    /// </summary>
    private sealed class Writer
    {
        private readonly List<byte> _buf = [];
        /// <summary>
        /// Keys are uppercase hex of the label bytes, so names that differ only in letter case get
        /// different keys and are not shared.
        /// </summary>
        private readonly Dictionary<string, int> _names = new(StringComparer.OrdinalIgnoreCase);
        public int Length => _buf.Count;
        public byte[] ToArray() => [.. _buf];
        public void U8(byte b) => _buf.Add(b);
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
            foreach (byte x in b)
            {
                _buf.Add(x);
            }
        }

        /// <summary>
        /// Each label is written until a suffix already in the table is found. A pointer then ends
        /// the name with no zero terminator.
        /// </summary>
        public void Name(string name)
        {
            // 压缩表：写过的后缀记位置，再遇到就写指针；键用标签字节的十六进制，带字面点的标签不会和分段撞上
            List<byte[]> lbl = SplitLabels(name);
            // Each label costs its length plus one length byte, plus one for the terminator:
            // "_svc.local" gives (4+1)+(5+1)+1 = 12.
            int wire = lbl.Sum(l => l.Length + 1) + 1;
            if (wire > 255)
            {
                throw new ArgumentException("dns name too long: " + name); // RFC 1035：线上名字 ≤255 字节（含长度字节）
            }
            for (int i = 0; i < lbl.Count; i++)
            {
                // Key for the suffix starting at label i: for labels "a","local", i=0 gives
                // "61.6C6F63616C" and i=1 gives "6C6F63616C".
                string suf = string.Join(".", lbl.Skip(i).Select(l => Convert.ToHexString(l)));
                if (_names.TryGetValue(suf, out int off))
                {
                    // 0xC000 marks a pointer; an offset of 12 is written as 0xC0 0x0C.
                    U16((ushort)(0xc000 | off));
                    return;
                }
                // 压缩指针只有 14 位偏移：超出的位置不登记，照常写标签
                if (_buf.Count < 0x3fff)
                {
                    // The recorded offset is where this label's length byte is about to go, so a
                    // later pointer lands on the start of this suffix.
                    _names[suf] = _buf.Count;
                }
                U8((byte)lbl[i].Length);
                Bytes(lbl[i]);
            }
            U8(0);
        }

        /// <summary>
        /// Writes name, type, class, TTL and a placeholder rdlength, then the type-specific rdata.
        /// The rdata length is measured afterwards and written back into the placeholder.
        /// </summary>
        public void Record(DnsRecord r)
        {
            Name(r.Name);
            U16(r.Type);
            // 缓存刷新位同样占类字段最高位（RFC 6762 §10.2）
            U16((ushort)((r.Class & 0x7fffu) | (r.CacheFlush ? 0x8000u : 0u)));
            U32(r.Ttl);
            // The placeholder position is kept so the real length can be patched once the rdata
            // size is known, which varies with compression.
            int lenAt = _buf.Count;
            U16(0); // rdlength 先占位
            int start = _buf.Count;
            switch (r.Type)
            {
                case DnsRecord.TypePtr:
                    // The PTR target goes through Name, so it can point back into names written
                    // earlier in the message.
                    Name(r.Target ?? throw new ArgumentException("PTR without target"));
                    break;
                case DnsRecord.TypeSrv:
                    U16(r.Priority);
                    U16(r.Weight);
                    U16(r.Port);
                    Name(r.Target ?? throw new ArgumentException("SRV without target"));
                    break;
                case DnsRecord.TypeTxt:
                    // A TXT record with no strings is written as one empty string, giving one
                    // rdata byte 0x00.
                    IReadOnlyList<byte[]> parts = r.Txt.Count != 0 ? r.Txt : [[]];
                    foreach (byte[] part in parts)
                    {
                        if (part.Length > 255)
                        {
                            throw new ArgumentException("TXT string too long"); // RFC 1035: 每个 string 严格 ≤255
                        }
                        U8((byte)part.Length);
                        Bytes(part);
                    }
                    break;
                case DnsRecord.TypeA:
                case DnsRecord.TypeAaaa:
                    Bytes((r.Address ?? throw new ArgumentException("address record without address")).GetAddressBytes());
                    break;
                default:
                    // Any other type copies Raw unchanged as its rdata.
                    Bytes(r.Raw);
                    break;
            }
            // The length is patched big-endian. Example: an SRV with a fresh target "h.local" has
            // 6 bytes of fields plus 2+6+1 = 9 name bytes, so rdlen 15 gives 0x00 0x0F.
            int rdlen = _buf.Count - start;
            _buf[lenAt] = (byte)(rdlen >> 8);
            _buf[lenAt + 1] = (byte)rdlen;
        }
    }

    /// <summary>
    /// Keeps a cursor _pos into the copied buffer. Every fixed-size read calls Need first, so
    /// running past the end throws FormatException rather than an index error.
    /// </summary>
    private sealed class Reader(byte[] data)
    {
        private int _pos;
        private void Need(int n)
        {
            // A negative n is rejected as well, so a bad length cannot move the cursor backwards.
            if (n < 0 || _pos + n > data.Length)
            {
                throw new FormatException("dns: truncated");
            }
        }

        public byte U8()
        {
            Need(1);
            return data[_pos++];
        }

        public ushort U16()
        {
            Need(2);
            ushort v = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(_pos));
            _pos += 2;
            return v;
        }

        public uint U32()
        {
            Need(4);
            uint v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_pos));
            _pos += 4;
            return v;
        }

        public byte[] Take(int n)
        {
            Need(n);
            byte[] v = data.AsSpan(_pos, n).ToArray();
            _pos += n;
            return v;
        }

        /// <summary>
        /// Walks labels with a local pos. The cursor _pos moves only once: to two bytes past the
        /// first pointer, or past the zero terminator when no pointer occurs.
        /// </summary>
        public string Name()
        {
            StringBuilder sb = new();
            int pos = _pos;
            bool jumped = false;
            int jumps = 0, total = 0;
            while (true)
            {
                if (pos >= data.Length)
                {
                    throw new FormatException("dns: name out of bounds");
                }
                byte len = data[pos];
                // Top two bits 11 mark a compression pointer whose low 14 bits are an offset from
                // the message start.
                if ((len & 0xc0) == 0xc0)
                {
                    if (pos + 1 >= data.Length)
                    {
                        throw new FormatException("dns: pointer out of bounds");
                    }
                    // Example: bytes 0xC0 0x0C give offset 12, the first byte after the header.
                    int off = ((len & 0x3f) << 8) | data[pos + 1];
                    if (!jumped)
                    {
                        _pos = pos + 2;
                    }
                    jumped = true;
                    // 只许往回指：前向指针自指就是死循环
                    if (off >= pos || ++jumps > 32)
                    {
                        throw new FormatException("dns: bad compression pointer");
                    }
                    pos = off;
                    continue;
                }
                // The prefixes 01 and 10 are reserved label types and are refused.
                if ((len & 0xc0) != 0)
                {
                    throw new FormatException("dns: reserved label type");
                }
                if (len == 0)
                {
                    if (!jumped)
                    {
                        _pos = pos + 1;
                    }
                    break;
                }
                if (pos + 1 + len > data.Length)
                {
                    throw new FormatException("dns: label out of bounds");
                }
                // total counts each label plus its length byte across pointer jumps; a name is
                // refused once this exceeds 255.
                total += len + 1;
                if (total > 255)
                {
                    throw new FormatException("dns: name too long");
                }
                string label = Encoding.UTF8.GetString(data, pos + 1, len);
                if (sb.Length > 0)
                {
                    sb.Append('.');
                }
                foreach (char c in label)
                {
                    // 标签里的字面点和反斜杠加转义，与 SplitLabels 对称
                    if (c is '.' or '\\')
                    {
                        sb.Append('\\');
                    }
                    sb.Append(c);
                }
                pos += 1 + len;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Capacity is capped at 64 for the same reason as the question list; each record still has
        /// to parse.
        /// </summary>
        public List<DnsRecord> Records(int count)
        {
            List<DnsRecord> list = new(Math.Min(count, 64));
            for (int i = 0; i < count; i++)
            {
                list.Add(Record());
            }
            return list;
        }

        /// <summary>
        /// Need(rdlen) checks that the whole rdata fits before decoding it, and end marks its bound
        /// for the TXT loop and the final check.
        /// </summary>
        private DnsRecord Record()
        {
            string name = Name();
            ushort type = U16();
            ushort cls = U16();
            uint ttl = U32();
            ushort rdlen = U16();
            Need(rdlen);
            int end = _pos + rdlen;
            DnsRecord rec = new()
            {
                Name = name,
                Type = type,
                Class = (ushort)(cls & 0x7fff),
                CacheFlush = (cls & 0x8000) != 0,
                Ttl = ttl
            };
            switch (type)
            {
                case DnsRecord.TypePtr:
                    // The PTR target is decoded with Name, so it may follow pointers outside the
                    // rdata; only the cursor position afterwards is compared with end.
                    rec = rec with { Target = Name() };
                    break;
                case DnsRecord.TypeSrv:
                    ushort pr = U16();
                    ushort wt = U16();
                    ushort port = U16();
                    rec = rec with { Priority = pr, Weight = wt, Port = port, Target = Name() };
                    break;
                case DnsRecord.TypeTxt:
                    List<byte[]> parts = [];
                    // Strings are read until the rdata bound; rdlength 0 leaves an empty list,
                    // while the single 0x00 Encode writes for an empty record reads back as one
                    // empty string.
                    while (_pos < end)
                    {
                        byte l = U8();
                        if (_pos + l > end)
                        {
                            throw new FormatException("dns: txt string out of rdata");
                        }
                        parts.Add(Take(l));
                    }
                    rec = rec with { Txt = parts };
                    break;
                case DnsRecord.TypeA:
                    if (rdlen != 4)
                    {
                        throw new FormatException("dns: bad A length");
                    }
                    rec = rec with { Address = new IPAddress(Take(4)) };
                    break;
                case DnsRecord.TypeAaaa:
                    if (rdlen != 16)
                    {
                        throw new FormatException("dns: bad AAAA length");
                    }
                    rec = rec with { Address = new IPAddress(Take(16)) };
                    break;
                default:
                    rec = rec with { Raw = Take(rdlen) };
                    break;
            }
            // Every type must consume exactly rdlen bytes: a PTR whose name ends before end, or
            // SRV fields followed by extra bytes, fails here.
            if (_pos != end)
            {
                throw new FormatException("dns: rdata length mismatch");
            }
            return rec;
        }
    }
}
