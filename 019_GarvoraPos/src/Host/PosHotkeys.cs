using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Host;

/// Una pressione di tasto con i suoi modificatori.
public readonly record struct PosKeyStroke(
    string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    public bool NoMods => !Ctrl && !Shift && !Alt;
}

/// Trasporto PURO delle scorciatoie POS: una tabella (azione → tasti), entrambi
/// i percorsi (tastiera fisica via <see cref="ResolveTaking"/> /
/// <see cref="ResolvePayment"/>, click su chip/bottone via <see cref="Id"/> e
/// <see cref="Hint"/>) e gli hint derivati DALLA STESSA tabella.
public static class PosHotkeys
{
    /// Id del bottone di conferma dei dialog (F12 / Ctrl+Enter).
    public const string ConfirmId = "confirm";

    /// Opzione di Impostazioni che riunisce i tasti di pagamento immediato.
    public const string InstantPayOptionId = "instantPayKeys";

    /// Tasto che apre l'aiuto. Non è un'azione della tabella.
    public const string HelpKey = "F1";

    /// Editing linea del ticket: id dei bottoni, pilotati da <see cref="TicketKeys"/>.
    public const string LineUpId = "lineUp";

    public const string LineDownId = "lineDown";
    public const string DiscountId = "discount";

    /// <summary>
    /// Only hints and the legend read this table; ResolveTaking, ResolvePayment and FKeys hard-code
    /// the same keys, so a change here must be made there too.
    /// </summary>
    private static readonly Dictionary<PosHotkey, IReadOnlyList<string>> s_keys = new()
    {
        [PosHotkey.Search] = new[] { "F2", "Ctrl+F" },
        [PosHotkey.Receipts] = new[] { "F3" },
        [PosHotkey.Shift] = new[] { "F4" },
        [PosHotkey.CashExact] = new[] { "F5" },
        [PosHotkey.Card] = new[] { "F6" },
        [PosHotkey.Park] = new[] { "F9" },
        [PosHotkey.Pay] = new[] { "F12", "Ctrl+Enter" },
        [PosHotkey.Quantity] = new[] { "0-9", "*" },
        [PosHotkey.StepUp] = new[] { "+" },
        [PosHotkey.StepDown] = new[] { "-" },
        [PosHotkey.RemoveLine] = new[] { "Delete" },
    };

    // Editing ticket: tasti fuori da Keys, indicizzati per id del bottone.
    private static readonly Dictionary<string, IReadOnlyList<string>> s_ticketKeys = new()
    {
        [LineUpId] = new[] { "ArrowUp" },
        [LineDownId] = new[] { "ArrowDown" },
        [DiscountId] = new[] { "F7" },
    };

    /// Le due modalità di incasso immediato del quick-pay.
    public static IReadOnlyList<PosHotkey> InstantPayActions { get; } =
        new[] { PosHotkey.CashExact, PosHotkey.Card };

    public static IReadOnlyDictionary<PosHotkey, IReadOnlyList<string>> Keys => s_keys;

    public static IReadOnlyList<string> ConfirmKeys { get; } = new[] { "F12", "Ctrl+Enter" };

    public static IReadOnlyDictionary<string, IReadOnlyList<string>> TicketKeys => s_ticketKeys;

    /// Tastiera fisica durante la presa dell'ordine: mai con Alt; i tasti
    /// funzione senza modificatori, Ctrl+Enter = pagamento (non nei campi
    /// multilinea), Ctrl+F = ricerca. + - * Delete solo nel campo libero e
    /// senza Ctrl.
    public static PosHotkey? ResolveTaking(PosKeyStroke k, PosKeyField field)
    {
        if (k.Alt) return null;
        // Checked before the field test, so function keys act in every field. Ctrl+F2 and the like
        // match nothing.
        if (k.NoMods && FKeys.TryGetValue(k.Key, out var h)) return h;
        if (k.Key is "Enter" && k.Ctrl && !k.Shift)
            return field is PosKeyField.Multiline ? null : PosHotkey.Pay;
        // Exact, case-sensitive match on "F".
        if (k.Key is "F" && k.Ctrl && !k.Shift) return PosHotkey.Search;
        // Shift is still allowed for + - *; only Delete refuses it.
        if (field != PosKeyField.None || k.Ctrl) return null;
        return k.Key switch
        {
            "+" => PosHotkey.StepUp,
            "-" => PosHotkey.StepDown,
            "*" => PosHotkey.Quantity,
            "Delete" when !k.Shift => PosHotkey.RemoveLine,
            _ => null,
        };
    }

    /// Con quick-pay aperto, mai con Alt: F5 contante esatto, F6 carta,
    /// F12 e Ctrl+Enter = pagamento.
    public static PosHotkey? ResolvePayment(PosKeyStroke k)
    {
        if (k.Alt) return null;
        if (k.NoMods && k.Key is "F5") return PosHotkey.CashExact;
        if (k.NoMods && k.Key is "F6") return PosHotkey.Card;
        if (k.NoMods && k.Key is "F12") return PosHotkey.Pay;
        // This path takes no field, so Ctrl+Enter pays even from a multiline field.
        return k.Key is "Enter" && k.Ctrl && !k.Shift ? PosHotkey.Pay : null;
    }

    /// Il quick-pay chiede conferma solo se l'opzione instantPayKeys è attiva.
    public static bool QuickPayConfirms(bool instantPayKeys) => instantPayKeys;

    /// Conferma del dialog aperto: F12 senza modificatori o Ctrl+Enter, mai con
    /// Alt e non nei campi multilinea.
    public static bool IsDialogConfirm(PosKeyStroke k, PosKeyField field)
        => !k.Alt
            && (k.NoMods && k.Key == "F12"
                || k.Key == "Enter" && k.Ctrl && !k.Shift && field != PosKeyField.Multiline);

    /// <summary>
    /// The default arm also catches RemoveLine and any value not listed.
    /// </summary>
    public static string Id(PosHotkey a) => a switch
    {
        PosHotkey.Search => "search",
        PosHotkey.Receipts => "receipts",
        PosHotkey.Shift => "shift",
        PosHotkey.CashExact => "cashExact",
        PosHotkey.Card => "card",
        PosHotkey.Park => "park",
        PosHotkey.Pay => "pay",
        PosHotkey.Quantity => "quantity",
        PosHotkey.StepUp => "stepUp",
        PosHotkey.StepDown => "stepDown",
        _ => "removeLine",
    };

    /// Hint da tabella; per la quantità la forma dell'atto ("N *") invece
    /// delle cifre brute.
    public static string Hint(PosHotkey a) =>
        a is PosHotkey.Quantity ? "N *" : string.Join(" / ", s_keys[a]);

    public static string Titled(string label, PosHotkey a) => $"{label} · {Hint(a)}";

    /// Tasti funzione senza modificatori → azione.
    private static readonly Dictionary<string, PosHotkey> FKeys = new(StringComparer.Ordinal)
    {
        ["F2"] = PosHotkey.Search,
        ["F3"] = PosHotkey.Receipts,
        ["F4"] = PosHotkey.Shift,
        ["F5"] = PosHotkey.CashExact,
        ["F6"] = PosHotkey.Card,
        ["F9"] = PosHotkey.Park,
        ["F12"] = PosHotkey.Pay,
    };

    /// Testo digitato (un solo carattere) nel campo libero: + - *.
    public static PosHotkey? ResolveTypedTaking(string? text, PosKeyField field)
    {
        // Multi-character text, such as a pasted "++", is ignored.
        if (field != PosKeyField.None || text is not { Length: 1 }) return null;
        return text[0] switch
        {
            '+' => PosHotkey.StepUp,
            '-' => PosHotkey.StepDown,
            '*' => PosHotkey.Quantity,
            _ => null,
        };
    }

    /// Una cifra 0–9 digitata come testo di un solo carattere.
    public static int? TypedDigit(string? text) =>
        text is { Length: 1 } && text[0] is >= '0' and <= '9' ? text[0] - '0' : null;

    /// Righe della legenda: tutte le azioni della tabella, poi Esc, Enter,
    /// Alt+← e il tasto di aiuto.
    public static IReadOnlyList<(string Keys, string Label)> LegendRows(
        Func<PosHotkey, string> label, PosHotkeysTexts t)
    {
        var rows = new List<(string, string)>();
        // Rows follow the enum's declaration order.
        foreach (var a in Enum.GetValues<PosHotkey>())
            rows.Add((Hint(a), label(a)));
        rows.Add(("Esc", t.Esc));
        rows.Add(("Enter", t.Enter));
        rows.Add(("Alt+←", t.AltBack));
        rows.Add((HelpKey, t.Help));
        return rows;
    }

    /// Frecce su/giù senza modificatori, solo nel campo libero: -1 / +1.
    public static int? ResolveLineMove(PosKeyStroke k, PosKeyField field)
    {
        if (field != PosKeyField.None || !k.NoMods) return null;
        return k.Key switch
        {
            "ArrowUp" => -1,
            "ArrowDown" => 1,
            _ => null,
        };
    }

    /// Sconto: F7 senza modificatori.
    public static bool IsDiscount(PosKeyStroke k) => k.NoMods && k.Key is "F7";

    /// Spostamento del cursore di editing sulla lista delle righe, clampato ai bordi
    /// (niente ciclo). Senza riga corrente: la prima o l'ultima secondo il verso.
    public static string? MoveLine(IReadOnlyList<string> ids, string? current, int dir)
    {
        if (ids.Count == 0) return null;
        var i = -1;
        if (current is not null)
            for (var k = 0; k < ids.Count; k++)
                if (string.Equals(ids[k], current, StringComparison.Ordinal)) { i = k; break; }
        // An id that is not in the list counts as no current line.
        if (i < 0) return dir >= 0 ? ids[0] : ids[^1];
        // Only the sign of dir counts, and the ends hold: -1 from index 0 stays at 0.
        return ids[Math.Clamp(i + Math.Sign(dir), 0, ids.Count - 1)];
    }

    public static IReadOnlyList<(string Keys, string Label)> TicketLegendRows(PosHotkeysTexts t) =>
        new[] { ("↑ / ↓", t.LineMove), ("F7", t.Discount) };

    /// Il metodo di pagamento che un'azione comporta (null = non è un atto di
    /// pagamento).
    public static string? MethodOf(PosHotkey a) => a switch
    {
        PosHotkey.CashExact => "cash",
        PosHotkey.Card => "card",
        _ => null,
    };
}

/// Le cifre della quantità in arrivo. Cifre a raffica (sotto <see cref="BurstMs"/>)
/// annullano l'atto; una pausa oltre <see cref="StaleMs"/> ricomincia da capo.
public sealed class PosQtyEntry
{
    /// Lunghezza massima di una quantità digitata.
    public const int MaxDigits = 3;

    public const long BurstMs = 35;
    public const long StaleMs = 4000;

    private readonly List<int> _digits = new();
    private long _lastAt;
    private bool _burst;

    public string Typed => string.Concat(_digits);

    public void Reset()
    {
        _digits.Clear();
        _burst = false;
        _lastAt = 0;
    }

    public void Digit(int d, long atMs)
    {
        // Out-of-range digits are dropped without touching the timestamp.
        if (d is < 0 or > 9) return;
        if (_digits.Count > 0)
        {
            // Timing is measured only between digits; the first digit always starts cleanly.
            var dt = atMs - _lastAt;
            // A stale sequence restarts with this digit as its first.
            if (dt > StaleMs) Reset();
            else if (dt < BurstMs) _burst = true;
        }
        _digits.Add(d);
        _lastAt = atMs;
    }

    /// La quantità digitata (1..999) se valida, senza raffica e non scaduta;
    /// in ogni caso lo stato si azzera.
    public int? Take(long atMs)
    {
        // finally clears the state on every return, valid or not.
        try
        {
            var n = _digits.Count;
            // Four or more digits are rejected, not truncated. The age test covers the pause
            // before "*".
            if (n > MaxDigits || n == 0 || _burst || atMs - _lastAt > StaleMs) return null;
            var v = _digits.Aggregate(0, (acc, d) => acc * 10 + d);
            // "0" or "000" aggregate to 0 and are rejected, so the range is 1..999.
            return v >= 1 ? v : null;
        }
        finally { Reset(); }
    }
}

/// Quantità armata: un'istantanea delle quantità delle righe prima dell'azione;
/// alla prima riga che cresce, l'atto si chiude e restituisce la quantità da
/// applicarle.
public sealed class PosQtyArm
{
    private Dictionary<string, double>? _before;
    public int? Pending { get; private set; }

    public void Arm(int qty, IEnumerable<TicketLine> lines)
    {
        Pending = qty;
        // ToDictionary throws on a duplicate LineId. Arming again replaces the earlier snapshot.
        _before = lines.ToDictionary(l => l.LineId, l => l.Quantity, StringComparer.Ordinal);
    }

    public void Disarm() { Pending = null; _before = null; }

    /// null = niente da fare (nessun atto in corso, o nessuna riga cresciuta);
    /// altrimenti la riga cresciuta e la quantità residua (0 per le righe a peso).
    public (string Id, int Qty)? OnLines(IReadOnlyList<TicketLine> lines)
    {
        if (Pending is not { } n || _before is not { } before) return null;
        // Le righe companion sono escluse; si prende la prima riga cresciuta in ordine.
        foreach (var l in lines)
        {
            if (l.IsCompanion) continue;
            // A line missing from the snapshot is new, so its whole quantity counts as growth.
            var delta = l.Quantity - (before.TryGetValue(l.LineId, out var b) ? b : 0);
            // The tolerance keeps tiny floating-point drift from counting as growth.
            if (delta <= 1e-9) continue;
            // The act closes on the first grown line, so later grown lines are left alone.
            Disarm();
            if (l.SoldByWeight)
                return (l.LineId, 0);
            // The residual is what remains after the growth. Armed 5 with a line up by 1 gives 4;
            // growth of n or more gives 0.
            return (l.LineId, Math.Max(0, n - (int)Math.Round(delta)));
        }
        // An emptied ticket with a non-empty snapshot ends the act. An empty snapshot with no
        // lines stays armed.
        if (lines.Count == 0 && before.Count > 0) Disarm();
        return null;
    }
}
