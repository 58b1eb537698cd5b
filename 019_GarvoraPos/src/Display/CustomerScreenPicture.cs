using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// One resolved customer-screen look: <see cref="View"/> is the frame geometry (<see cref="CustomerScreenFrameView"/>)
/// that every front end draws in its own way; what is fully resolved here is the theme, the theme <b>base</b>, the
/// resolved <b>place name</b> and the idle/thanks texts.
/// </summary>
public sealed record CustomerScreenPicture(
    CustomerScreenFrameView View,
    string? ThemeId,
    string? ThemeBase,
    string IdleText,
    string ThanksText,
    string PlaceName)
{
    /// <summary>The v1 device: the frame layer hands it straight to the client.</summary>
    public bool Legacy => View.Legacy;

    /// <summary>The zone the picture shows: <c>idle</c> | <c>ticket</c> | <c>payment</c> | <c>thanks</c>.</summary>
    public string Phase => View.Phase;

    /// <summary>
    /// The side to draw when the presenter has <paramref name="width"/>×<paramref name="height"/> to work with: a
    /// left/right side collapses to the whole frame on a layout that can’t keep it apart (a portrait or square
    /// window, or one smaller than 600 on its short edge). Every presenter can call this, so the rule stays shared.
    /// </summary>
    public string SideFor(double width, double height)
    {
        // 1024×768 keeps "left". 768×1024 (portrait), 800×800 (square) and 900×500 (short edge
        // 500) all draw "full".
        return View.Side is "left" or "right" && width > height && Math.Min(width, height) >= 600
            ? View.Side!
            : "full";
    }

    /// <summary>The v1 fallback: no hosted screen — the plainest picture, lines at full scale, no merchant extras.</summary>
    public static CustomerScreenPicture LegacyOf(IReadOnlyList<string> lines)
        => new(
            new CustomerScreenFrameView(
                "legacy",
                lines.Count > 0 ? "ticket" : "idle",
                lines,
                null, null, null, null,
                "",
                null),
            ThemeId: null, ThemeBase: null,
            IdleText: "Garvora", ThanksText: "", PlaceName: "");
}

/// <summary>The pure side of the customer screen (and small adapters to the JSON it builds).</summary>
public static class CustomerScreenPictures
{
    /// <summary>Longest QR address the screen accepts (it is screen data, not a document).</summary>
    public const int PayQrUrlMax = 512;

    /// <summary>
    /// The picture: the merchant’s blob (theme rules resolved) with the ticket staged from
    /// <paramref name="phase"/>, or the v1 fallback when there is nothing to send.
    /// </summary>
    public static CustomerScreenPicture Build(
        CustomerScreenInput input,
        string phase,
        CustomerScreenSupport support,
        string? posThemeId,
        string? posThemeBase,
        Func<string, string?> knownThemeBase,
        string thanksDefault)
    {
        // A missing site source acts as the empty one, so the fallback below handles it.
        var resolved = (input.Site ?? CustomerScreenSiteSource.Empty).Resolve(input.WorkspaceId, support);
        // Lines pass only in ticket and payment, so idle and thanks never show stale lines.
        if (resolved.Legacy || resolved.Raw is null)
            return CustomerScreenPicture.LegacyOf(
                phase is "ticket" or "payment" ? input.Lines : Array.Empty<string>());
        // When Screen gives nothing, a clone of the blob is used, because a JsonNode can sit under
        // only one parent and the frame tree below adopts it.
        var screen = CustomerScreenFrame.Screen(
            resolved.Raw!,
            input.PlaceName,
            input.LogoUrl,
            thanksDefault,
            posThemeId,
            posThemeBase,
            knownThemeBase)
            ?? (JsonObject)resolved.Raw!.DeepClone();
        var lines = phase is "ticket" or "payment" ? input.Lines : Array.Empty<string>();
        var ticket = TicketOf(input, phase);
        // With no staged ticket there is still an object carrying the phase, so the frame always
        // has a ticket.
        var ticketObject = ticket is null
            ? new JsonObject { ["phase"] = phase }
            : CustomerScreenFrame.Ticket(ticket, resolved.Config?.ItemImages ?? false);
        // A view-level failure yields the whole v1 picture.
        var view = CustomerScreenRules.ResolveFrame(
            new JsonObject
            {
                ["lines"] = new JsonArray(lines.Select(l => (JsonNode)JsonValue.Create(l)!).ToArray()),
                ["screen"] = screen,
                ["ticket"] = ticketObject,
            },
            support);
        if (view.Legacy)
            return CustomerScreenPicture.LegacyOf(lines);
        // Config is taken as set whenever the view is not legacy.
        var frame = view.Config!;
        // Theme resolution: preset "own" resolves only a known user id to its base, otherwise it behaves like
        // "base"; preset "base" uses light or dark (anything else → dark); preset "pos" uses the POS’s current
        // theme id AND base together; any other preset resolves to (null, null).
        var (themeId, themeBase) = frame.Theme.Mode switch
        {
            "own" when frame.Theme.Id is { } id && knownThemeBase(id) is { } b => (id, b),
            "own" or "base" => (frame.Theme.Base == "light" ? "light" : "dark", frame.Theme.Base ?? "dark"),
            "pos" => (posThemeId, posThemeBase),
            _ => ((string?)null, (string?)null),
        };
        var placeName = view.Name.Length > 0
            ? view.Name
            : CustomerScreenRules.CleanText(input.PlaceName ?? "", 80);
        // Idle text falls back from the site's text to the place name, then to "Garvora", so it is
        // never empty.
        var idleText = frame.Idle.Mode == "text" && frame.Idle.Text.Length > 0
            ? frame.Idle.Text
            : placeName.Length > 0 ? placeName : "Garvora";
        // The site's own thanks text wins. The default is cleaned to 60 characters.
        var thanksText = frame.Thanks.Text.Length > 0
            ? frame.Thanks.Text
            : CustomerScreenRules.CleanText(thanksDefault, 60);
        return new(view, themeId, themeBase, idleText, thanksText, placeName);
    }

    /// <summary>
    /// The ticket shape the customer-facing zone shows for a moment: the POS’s ticket during ordering and
    /// payment (without change), and only the change for the thanks card.
    /// </summary>
    public static CustomerScreenTicket? TicketOf(CustomerScreenInput input, string phase)
    {
        // The cashier's QR on the input overrides the one on the ticket. Change is stripped
        // because it belongs only to the thanks card.
        if (phase is "ticket" or "payment" && input.Ticket is { } ticket)
            return ticket with
            {
                Phase = phase,
                Change = null,
                // the QR travels only with the payment zone, only as the cashier paid it, and only if it is an
                // address the wire codec would accept
                PayQr = phase == "payment" ? CleanPayQr(input.PayQr ?? ticket.PayQr) : null,
            };
        // Thanks without a change amount gives no ticket at all.
        if (phase == "thanks" && input.Change is { } change)
            return CustomerScreenTicket.Empty("thanks") with { Change = change };
        return null;
    }

    /// <summary>
    /// The QR that may travel to the screen: a bounded, control-free <c>https://</c> address; anything else is
    /// <b>no</b> QR — not a trimmed counterfeit of one.
    /// </summary>
    public static CustomerScreenPayQr? CleanPayQr(CustomerScreenPayQr? q)
    {
        if (q is null)
            return null;
        // Only surrounding whitespace is forgiven. Any whitespace or control character inside
        // rejects the whole address.
        var url = q.Url.Trim();
        if (url.Length is > PayQrUrlMax or 0
            || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.Length == "https://".Length
            || url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return null;
        return new(url, CustomerScreenRules.CleanText(q.Hint, 80));
    }

    /// <summary>
    /// Decides whether this sale gets a customer screen: the device choice wins, then the site’s; with neither
    /// set the screen is on.
    /// </summary>
    public static bool Enabled(bool? deviceChoice, bool? siteEnabled) => deviceChoice ?? siteEnabled ?? true;

    /// <summary>
    /// The wire frames for this moment: the localized screen blob with the staged lines and ticket, fitted to the
    /// wire’s cap; <c>(null, null)</c> when the site has no screen blob.
    /// </summary>
    public static (JsonObject? device, JsonObject? site) FrameFor(
        CustomerScreenInput input,
        string phase,
        string? posThemeId,
        string? posThemeBase,
        Func<string, string?> knownThemeBase,
        string thanksDefault)
    {
        // This resolves at Full support whatever the caller uses, and only a missing blob stops
        // it, whether legacy or not.
        var resolved = (input.Site ?? CustomerScreenSiteSource.Empty).Resolve(input.WorkspaceId, CustomerScreenSupport.Full);
        if (resolved.Raw is null)
            return (null, null);
        var screen = CustomerDisplayClient.WithLocale(
            CustomerScreenFrame.Screen(resolved.Raw!, input.PlaceName, input.LogoUrl, thanksDefault, posThemeId, posThemeBase, knownThemeBase),
            input.Locale);
        // A blob that yields no screen sends nothing rather than half a frame.
        if (screen is null)
            return (null, null);
        var lines = phase is "ticket" or "payment" ? input.Lines : Array.Empty<string>();
        // The ticket travels as an object even empty ({"phase":…}).
        var ticket = TicketOf(input, phase);
        var ticketObject = ticket is null
            ? new JsonObject { ["phase"] = phase }
            : CustomerScreenFrame.Ticket(ticket, resolved.Config?.ItemImages ?? false);
        // The carrier fits lines, screen and ticket within the wire’s 32768 byte cap.
        return CustomerScreenFrame.Fit(lines, screen, ticketObject, CustomerScreenCatalog.FrameBytes);
    }
}
