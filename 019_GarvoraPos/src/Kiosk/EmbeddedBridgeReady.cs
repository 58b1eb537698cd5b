using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Kiosk;

/// The child bridge's single consolidated readiness line (GARVORA_EMBED_READY key=value...).
public sealed record EmbeddedBridgeReady(int Lan, int? Http, string Fp)
{
    public const string Mark = "GARVORA_EMBED_READY";

    /// Parse a line; null when it is not the readiness line or is malformed (wrong mark,
    /// missing lan, port out of 1–65535, or a fingerprint that is not 64 hex after : strip +
    /// uppercase). Unknown keys are ignored so the contract can grow.
    public static EmbeddedBridgeReady? Parse(string line)
    {
        // The mark may appear anywhere in the line. Text before it is ignored.
        var i = line.IndexOf(Mark, StringComparison.Ordinal);
        if (i < 0) return null;
        var kv = new Dictionary<string, string>();
        foreach (var part in line[(i + Mark.Length)..].Trim()
                     .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq < 0) continue;
            // Tokens without '=' are skipped, and a repeated key keeps its last value.
            kv[part[..eq]] = part[(eq + 1)..];
        }
        // Leading sign is allowed, so "+80" parses. "0", "-1" and "65536" fall outside 1–65535 and
        // give null.
        static int? Port(string? s) => int.TryParse(s,
            System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 65535 ? n : null;
        if (Port(kv.GetValueOrDefault("lan")) is not { } lan) return null;
        // "ab:cd:…" loses its colons and is uppercased before the 64-hex check.
        var fp = kv.GetValueOrDefault("fp")?.Replace(":", "").ToUpperInvariant();
        if (fp is null || fp.Length != 64 || !fp.All(static c => char.IsDigit(c) || (c >= 'A' && c <= 'F'))) return null;
        // A bad or absent http port leaves Http null instead of rejecting the line.
        return new EmbeddedBridgeReady(lan, Port(kv.GetValueOrDefault("http")), fp);
    }
}
