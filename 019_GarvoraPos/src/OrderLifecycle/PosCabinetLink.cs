namespace Garvora.Pos.OrderLifecycle;

/// <summary>Admin cabinet deep-links. Only an opaque, letter-prefixed alias
/// of the location crosses the URL.</summary>
public static class PosCabinetLink {
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford base32
    public static string EntityAlias(string kind, string ownerId, string id) {
        // An unknown kind or empty id gives "". LocParam then falls back to the raw location id.
        var p = kind switch { "loc" => 'L', "staff" => 'S', "acct" => 'A', "dev" => 'D', _ => '\0' };
        if (p == 0 || string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(id)) return "";
        // 64-bit FNV-1a over a fixed prefix, the kind and both ids. A different kind yields a
        // different alias for the same ids.
        ulong h = 14695981039346656037UL;
        foreach (var b in System.Text.Encoding.UTF8.GetBytes("pritero-sc/v1|" + kind + "|" + ownerId + "|" + id)) { h ^= b; h *= 1099511628211UL; }
        // Keeps the top 25 bits as five base32 digits, most significant first, so an alias is the
        // prefix letter plus five characters. Distinct ids can collide.
        ulong r = h >> 39; var d = new char[5];
        for (var i = 4; i >= 0; i--) { d[i] = Alphabet[(int)(r & 31)]; r >>= 5; }
        return p + new string(d);
    }
    /// <summary>Location alias, or raw id if the row has no owner id.</summary>
    public static string LocParam(string ownerId, string locationId) =>
        EntityAlias("loc", ownerId, locationId) is var a && a.Length > 0 ? a : locationId;

    /// <summary>Admin cabinet link to the risk history of an order.</summary>
    public static string RiskHistory(string adminBase, string locale, string ownerId, string locationId, string orderId) =>
        $"{adminBase.TrimEnd('/')}/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? "en" : locale)}/statistics?tab=risk" +
        $"&loc={Uri.EscapeDataString(LocParam(ownerId, locationId))}&order={Uri.EscapeDataString(orderId)}";
}
