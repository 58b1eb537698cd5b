using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>Logika panel menu saat Order Taking.</summary>
public static class TakingMenuPanel
{
    public const string RowId = "menuPanel";

    /// <summary>Lebar search minimum.</summary>
    public const double SearchMinWidth = 160;

    /// <summary>Porsi maksimum pita hint.</summary>
    public const double HintMaxShare = 0.45;

    /// <summary>Elemen diberi tempat. Tanpa layout, ikut flag layar; elemen tak dikenal tetap tampil.</summary>
    public static bool Shows(PosViewSettings view, PosScreenView scr, string id) =>
        scr.HasLayout ? scr.Shows(id) : PosScreenCatalog.Element(id) is not { } e || view.ScreenFlags.On(e);


    /// <summary>Search: elemen screen.</summary>
    public static bool SearchField(PosViewSettings view, PosScreenView scr) =>
        Shows(view, scr, "search");

    /// <summary>Jam: elemen screen.</summary>
    public static bool Clock(PosViewSettings view, PosScreenView scr) =>
        Shows(view, scr, "clock");

    /// <summary>Urutan elemen dalam pita search, sudah difilter elemen.</summary>
    public static IReadOnlyList<string> Row(PosViewSettings view, PosScreenView scr) =>
        PosScreenBlocks.RowOrder(scr.RowOrder(RowId), RowId).Where(id => Shows(view, scr, id)).ToList();


    /// <summary>Placeholder kotak pencarian — menurut jenis usaha lokasi, atau dari view bila kosong.</summary>
    public static string Placeholder(string locale, string locationBusinessType, PosViewSettings view) => PosCatalogSearchTexts.PlaceholderFor(locale,
            string.IsNullOrWhiteSpace(locationBusinessType) ? view.BusinessType : locationBusinessType);

    /// <summary>Hint satu baris di bawah pencarian. Tanpa hint = null.</summary>
    public static Hint SearchHint(
        PosCatalogSearchTexts t, string query, int candidates, string pickName, LastAdded last, DateTime now)
    {
        // A non-blank query takes precedence, and the last-added confirmation is never shown while
        // the user is typing. A query of only whitespace counts as empty.
        if (query.Trim().Length > 0)
        {
            if (candidates <= 0)
                return new Hint(HintTone.Warn, t.Nothing);
            if (string.IsNullOrEmpty(pickName))
            {
                // A single match with no pick gets no hint, because the list already shows it.
                if (candidates <= 1)
                    return null;

                return new Hint(HintTone.Info, t.Matches.Replace("{n}", Num(candidates)));
            }

            var add = t.EnterToAdd.Replace("{name}", pickName);
            // With 3 candidates and pick "Tea", this gives the matches text for 3, then " · ",
            // then the Enter-to-add text for Tea. With one candidate only the add text is shown.
            return new Hint(HintTone.Info, candidates > 1 ? t.Matches.Replace("{n}", Num(candidates)) + " · " + add : add);
        }

        // The confirmation is shown for AddedShown after the add. A timestamp later than now hides
        // it instead of showing it indefinitely.
        if (last is null || now - last.At > AddedShown || now < last.At)
            return null;
        // A quantity of 1 is left out. A quantity of 2.5 gives " ×2.5", with a dot in every
        // culture.
        var q = last.Qty != 1d ? " ×" + last.Qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "";
        return new Hint(HintTone.Ok, t.Added.Replace("{name}", last.Name + q));
    }

    /// <summary>
    /// Yang ditambah dari pergeseran baris tiket: tepat satu baris baru, atau satu baris
    /// yang qty-nya bertambah. Baris hilang atau berkurang, atau lebih dari satu perubahan = null.
    /// </summary>
    public static (string Name, double Qty)? Added(
        IReadOnlyList<TicketLine> before, IReadOnlyList<TicketLine> after)
    {
        // Fewer lines afterwards means something was removed, which never counts as an add.
        if (after.Count < before.Count)
            return null;

        var was = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var l in before)
            was[l.LineId] = l.Quantity;

        (string Name, double Qty)? added = null;
        var matched = 0;
        foreach (var l in after)
        {
            if (was.TryGetValue(l.LineId, out var q))
            {
                matched++;
                if (l.Quantity < q)
                    return null;

                if (l.Quantity != q)
                {
                    if (added is not null)
                        return null;

                    // Rounding drops binary residue. For example, 1.1 raised to 1.3 reports 0.2
                    // rather than 0.2000000000000002.
                    added = (l.Name, Math.Round(l.Quantity - q, 3));
                }
            }
            else
            {
                if (added is not null)
                    return null;

                added = (l.Name, l.Quantity);
            }
        }
        // Every earlier line must still be present. A line replaced by a new id counts as a
        // removal plus an add, so the result is null.
        return matched == before.Count ? added : null;
    }

    /// <summary>Jeda tik jam di panel.</summary>
    public static readonly TimeSpan ClockTick = TimeSpan.FromSeconds(30);

    /// <summary>Lama konfirmasi pasca-Enter tampil di <see cref="SearchHint"/>.</summary>
    public static readonly TimeSpan AddedShown = TimeSpan.FromMilliseconds(5000);

    /// <summary>Nada hint panel.</summary>
    public enum HintTone { Info, Ok, Warn }

    public sealed record Hint(HintTone Tone, string Text);

    /// <summary>Konfirmasi Enter terakhir.</summary>
    public sealed record LastAdded(string Name, double Qty, DateTime At);

    /// <summary>Angka bulat dalam budaya invarian.</summary>
    private static string Num(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Jam mini di baris atas — cukup jam dan menit.</summary>
    public static string ClockText(DateTime local) => local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
