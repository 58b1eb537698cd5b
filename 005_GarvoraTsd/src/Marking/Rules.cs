namespace Garvora.Tsd.Marking;

/// <summary>
/// Marking-code rules. A scanned code may carry a symbology prefix (<c>]</c> plus two characters) or
/// parenthesised AIs. Its identity is the code without those, cut at the first group separator
/// (<c>0x1D</c>). It is used to compare, look up and print codes.
/// <para>
/// The verdicts of the marking screens are written here as pure functions, so tests can pin the
/// decision table without a database or a socket.
/// </para>
/// </summary>
public static class MarkingRules
{
    public const char Gs = '\u001D';

    /// <summary>The registry identity (see the class comment). Input without a prefix or separator is
    /// returned trimmed, so a code already given as a registry name stays valid.</summary>
    public static string Identity(string code)
    {
        string s = code.Trim();
        // A symbology identifier ("]" plus two characters) is dropped.
        if (s.StartsWith(']') && s.Length > 3)
        {
            s = s[3..];
        }

        // Only a code that opens with "(01)" has its braces dropped; "(21)" elsewhere in an
        // unbraced code is left alone.
        if (s.StartsWith("(01)", StringComparison.Ordinal))
        {
            // Braced AIs on the wire are (01)gtin(21)serial; the braces are dropped.
            s = s.Replace("(01)", "01", StringComparison.Ordinal).Replace("(21)", "21", StringComparison.Ordinal);
        }

        int gs = s.IndexOf(Gs);
        // The cut happens only when the separator sits past the first character; a separator at
        // the front leaves the string whole, so the identity is never empty on that account.
        return gs > 0 ? s[..gs] : s;
    }

    /// <summary>Everything one code can be looked up by: the code as given and its identity.</summary>
    public static IReadOnlyList<string> QueryForms(string code) => new[] { code, Identity(code) }.Distinct().ToList();

    /// <summary>The row that describes the code if any does, preferring a row that carries a status.</summary>
    public static RegistryCode? StatusOf(string code, IEnumerable<RegistryCode> rows)
    {
        string id = Identity(code);
        RegistryCode? best = null;
        foreach (RegistryCode r in rows.Where(r => Identity(r.Cis) == id))
        {
            // The first matching row wins unless it has no status and a later one has; among rows
            // that all carry a status, the earliest is kept.
            if (best is null || (best.Status is null && r.Status is not null))
            {
                best = r;
            }
        }

        return best;
    }

    /// <summary>The navigation key for one code: the registry row's form when it has a status,
    /// otherwise what the UPD says the scanned form is, otherwise the code itself.</summary>
    public static string RecordForm(string code, RegistryCode? reg, UpdDoc? upd) =>
        reg?.Status is not null ? reg.Cis : (upd?.FormOf(code) ?? code);

    /// <summary>One code at the acceptance screen. <paramref name="upd"/> null skips the UPD check.</summary>
    public static MarkingVerdictKind Receipt(string code, bool incomplete,
        IReadOnlySet<string>? upd, RegistryCode? reg)
    {
        // Registry state outranks the UPD: an accepted or retired code is reported as such even
        // when the UPD does not list it.
        if (CodeStatuses.Accepted(reg?.Status))
        {
            return MarkingVerdictKind.Taken;
        }

        if (CodeStatuses.Retired(reg?.Status))
        {
            return MarkingVerdictKind.Retired;
        }

        // The UPD set is compared with the identity, so it has to hold identities, not raw scanned
        // forms.
        if (upd is not null && !upd.Contains(Identity(code)))
        {
            return MarkingVerdictKind.NotInUpd;
        }

        return incomplete ? MarkingVerdictKind.Incomplete : MarkingVerdictKind.Ok;
    }

    /// <summary>One code at the write-off screen. When the register was asked, a code it does not
    /// show as accepted is not in stock.</summary>
    public static MarkingVerdictKind Writeoff(bool incomplete, RegistryCode? reg, bool asked) =>
        asked && !CodeStatuses.Accepted(reg?.Status)
            ? MarkingVerdictKind.NotInStock
            : (incomplete ? MarkingVerdictKind.Incomplete : MarkingVerdictKind.Ok);

    /// <summary>One code at the introduction screen.</summary>
    public static MarkingVerdictKind Introduce(bool incomplete, RegistryCode? reg) =>
        CodeStatuses.Retired(reg?.Status) ? MarkingVerdictKind.Retired
        : reg?.Status is not null ? MarkingVerdictKind.AlreadyRegistered
        : incomplete ? MarkingVerdictKind.Incomplete : MarkingVerdictKind.Ok;

    /// <summary>Acceptance of a goods box. A code already accepted or retired is skipped; any other
    /// goes into Accept, and is counted as not in the UPD when the UPD does not list it.
    /// AlreadyAccepted is true when the box has codes but none is left to accept.</summary>
    public static BoxReceipt BoxReceipt(BoxInfo box, IReadOnlySet<string>? upd)
    {
        List<string> accept = [];
        int skipped = 0;
        int foreign = 0;
        foreach (RegistryCode r in box.Codes)
        {
            if (CodeStatuses.Accepted(r.Status) || CodeStatuses.Retired(r.Status))
            {
                skipped++;
                continue;
            }

            accept.Add(r.Cis);
            if (upd is not null && !upd.Contains(Identity(r.Cis)))
            {
                foreign++;
            }
        }

        // An empty box is never reported as already accepted; it yields an empty Accept list with
        // the flag false.
        return new BoxReceipt(accept, skipped, foreign, accept.Count == 0 && box.Codes.Count > 0);
    }

    /// <summary>One UPD against the scanned codes, compared by identity. Codes of the UPD that are
    /// already accepted do not count as missing.</summary>
    public static UpdReconcile Reconcile(UpdDoc upd, IEnumerable<string> scanned)
    {
        List<string> matches = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string c in scanned)
        {
            string id = Identity(c);
            // Duplicate scans of one identity count once, so Matched never exceeds the number of
            // distinct scanned identities.
            if (seen.Add(id))
            {
                matches.Add(id);
            }
        }

        IReadOnlySet<string> expected = upd.Identities;
        HashSet<string> before = upd.Codes
            .Where(c => CodeStatuses.Accepted(c.Status))
            .Select(c => Identity(c.Cis))
            .ToHashSet(StringComparer.Ordinal);
        return new UpdReconcile(
            expected.Count,
            matches.Count(expected.Contains),
            matches.Where(x => !expected.Contains(x)).ToList(),
            upd.IdentityList.Where(x => !seen.Contains(x) && !before.Contains(x)).ToList(),
            before.Count);
    }

    /// <summary>A short form for display: the part after <c>01</c>+gtin+<c>21</c> when the identity
    /// has it, cut to its last fourteen characters behind an ellipsis when longer.</summary>
    public static string Short(string code)
    {
        string id = Identity(code);
        // The identity "01" + 14-digit GTIN + "21" + serial puts the serial at index 18; for
        // "0104600000000001" + "21" + "ABC" the short form is "ABC".
        string body = id.Length > 18 && id.StartsWith("01", StringComparison.Ordinal) && id[16..18] == "21"
            ? id[18..]
            : id;
        // A 20-character body keeps its last 14 characters, so the result is an ellipsis plus 14
        // characters, 15 in all.
        return body.Length > 14 ? "…" + body[^14..] : body;
    }

    /// <summary>The codes this terminal currently holds net of its own lines, in first-seen order.
    /// <c>rejected</c> lines count for nothing; a line with a positive quantity adds one per code,
    /// any other takes one away.</summary>
    public static IReadOnlyList<string> NetCodes(IEnumerable<TsdLocalLine> lines)
    {
        Dictionary<string, int> net = new(StringComparer.Ordinal);
        List<string> ordered = [];
        foreach (TsdLocalLine l in lines)
        {
            if (l.State is "rejected")
            {
                continue;
            }

            foreach (string c in l.Codes)
            {
                if (!net.ContainsKey(c))
                {
                    ordered.Add(c);
                }

                // A code is counted, not just flagged, so a receive and its reversal cancel out,
                // and a code scanned on two positive lines needs two reversals before it drops
                // out.
                net[c] = net.GetValueOrDefault(c) + (l.QtyDelta > 0 ? 1 : -1);
            }
        }

        // A code whose count falls to zero or below is dropped but keeps no slot; if it comes back
        // on a later line, it is listed at the place it was first seen.
        return ordered.Where(c => net[c] > 0).ToList();
    }
}

/// <summary>What one box adds to the acceptance.</summary>
public sealed record BoxReceipt(IReadOnlyList<string> Accept, int Skipped, int NotInUpd,
    bool AlreadyAccepted);

/// <summary>What the UPD says about one document against the scanned codes. Codes already accepted
/// (<see cref="AcceptedBefore"/>) are not reported as missing.</summary>
public sealed record UpdReconcile(int Expected, int Matched, IReadOnlyList<string> Extra,
    IReadOnlyList<string> Missing, int AcceptedBefore);
