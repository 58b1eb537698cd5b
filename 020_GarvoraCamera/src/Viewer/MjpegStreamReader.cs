namespace Garvora.Camera.Viewer;

/// Parses the camera's live multipart/x-mixed-replace stream into JPEG frames — the
/// mirror image of the camera's writer:
///     --frame\r\n
///     Content-Type: image/jpeg\r\n
///     Content-Length: N\r\n
///     \r\n
///     <N bytes JPEG>\r\n
public sealed class MjpegStreamReader
{
    private readonly Stream _input;
    private readonly string _marker;

    public MjpegStreamReader(Stream input, string boundary)
    {
        _input = input;
        // Accepts the boundary with or without its leading "--" and with surrounding space, so
        // "frame", "--frame" and " frame " all give the marker "--frame".
        _marker = "--" + TrimDashes(boundary.Trim());
    }

    private static string TrimDashes(string b) => b.StartsWith("--", StringComparison.Ordinal) ? b[2..] : b;

    /// Next JPEG payload, or null at end of stream. Throws IOException on framing damage.
    public byte[]? NextFrame()
    {
        // Resync to a boundary line: tolerate junk between parts (such as the CRLF that
        // trails the previous payload).
        string? line;
        // Any line not starting with the marker is discarded, so a part with a wrong or damaged
        // boundary is skipped, not reported.
        do
        {
            line = ReadLine();
            if (line == null) return null;
        } while (!line.StartsWith(_marker, StringComparison.Ordinal));

        // "--frame--" terminates the stream.
        if (line.StartsWith(_marker + "--", StringComparison.Ordinal)) return null;

        int length = -1;
        while (true)
        {
            string? h = ReadLine();
            if (h == null) return null;
            // End of stream inside the headers is treated as a clean end, not as damage.
            if (h.Length == 0) break;                 // blank line ends the part headers
            int colon = h.IndexOf(':');
            // Lines with no colon, or a colon first, are ignored rather than failing the part.
            if (colon <= 0) continue;
            string name = h[..colon].Trim();
            if (name.Equals("content-length", StringComparison.OrdinalIgnoreCase))
            {
                string val = h[(colon + 1)..].Trim();
                // A non-numeric or overflowing value resets the length to -1, so the part is
                // rejected below even if an earlier Content-Length was valid.
                length = int.TryParse(val, out int n) ? n : -1;
            }
        }
        if (length < 0) throw new IOException("MJPEG part missing Content-Length");

        // Grow with the bytes that actually arrive rather than trusting the declared length up front.
        int chunk = Math.Min(length, 65536);
        using var jpeg = new MemoryStream(chunk);
        var buf = new byte[chunk];
        int read = 0;
        while (read < length)
        {
            int k = _input.Read(buf, 0, Math.Min(buf.Length, length - read));
            // Unlike a missing header, truncation inside the payload is an error, because the
            // frame would be partial.
            if (k <= 0) throw new EndOfStreamException($"stream ended mid-frame ({read}/{length})");
            jpeg.Write(buf, 0, k);
            read += k;
        }
        return jpeg.ToArray();
    }

    /// One CRLF (or bare LF) line without the terminator; null at clean EOF.
    private string? ReadLine()
    {
        var sb = new System.Text.StringBuilder();
        bool any = false;
        while (true)
        {
            int b = _input.ReadByte();
            // Text after the last newline is still returned as a line; only an EOF with nothing
            // read gives null.
            if (b == -1) return any ? sb.ToString() : null;
            any = true;
            if (b == '\n')
            {
                if (sb.Length > 0 && sb[^1] == '\r') sb.Length--;   // strip CR
                return sb.ToString();
            }
            // Each byte maps to one char, so non-ASCII header bytes come out as Latin-1
            // characters, not decoded UTF-8.
            sb.Append((char)b);
        }
    }

    /// boundary=... out of a multipart Content-Type header value.
    public static string? BoundaryOf(string? contentType)
    {
        if (contentType == null) return null;
        foreach (var part in contentType.Split(';'))
        {
            var p = part.Trim();
            // Quotes are trimmed, so boundary="frame" and boundary=frame both give "frame".
            if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                return p["boundary=".Length..].Trim('"');
        }
        return null;
    }
}
