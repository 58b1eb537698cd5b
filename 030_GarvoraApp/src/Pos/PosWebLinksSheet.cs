/*
 * Shows a location's staff links and, for editors, lets them change and save the set. The
 * constructor draws a loading state and starts reading the set in the background. Every save
 * replaces _set with what the repository returns. A link opens only if its address is allowed by
 * the set's domains. A new link is checked for its domains, label and address before the new set
 * is saved.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Service.WebLinks;

namespace Garvora.App.Pos;

/// <summary>
/// The location's staff links (<see cref="PosWebLinksRepository"/>, <see cref="WebLinksTexts"/>): a link opens in the
/// browser when its address is on the location's allowed domains (<see cref="PosWebLinks.Reject"/>); a hall admin adds
/// a link and the allowed domains, or removes one, and saves the set.
/// </summary>
internal sealed class PosWebLinksSheet : PosPage
{
    private readonly WebLinksTexts _t;
    private readonly bool _canEdit;
    private readonly TextBox _label = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _url = new() { MinWidth = 260, Margin = new Thickness(4) };
    private readonly TextBox _domains = new() { MinWidth = 260, Margin = new Thickness(4), AcceptsReturn = true };
    private PosWebLinkSet? _set;
    private string? _note;

    public PosWebLinksSheet(PosMode till, bool canEdit) : base(till)
    {
        _t = WebLinksTexts.ForLocale(till.Locale);
        _canEdit = canEdit;
        Draw();
        // This load is not awaited. If the read fails, the message goes to _note and _set stays
        // null, so the loading text stays on screen.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _set = await Till.WebLinks.ReadAsync(Till.LocationId);
            // The loaded domains fill the edit box, one per line.
            _domains.Text = string.Join("\n", _set.Domains);
        }
        catch (Exception ex) { _note = ex.Message; }
        Draw();
    }

    protected override UIElement Render()
    {
        var sheet = PosViews.Column(PosViews.Text(_t.Title));
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        if (_set is not { } set) sheet.Children.Add(PosViews.Text(_t.Loading));
        else
        {
            if (set.Links.Count == 0) sheet.Children.Add(PosViews.Text(_canEdit ? _t.EmptyEditHint : _t.Empty));
            foreach (var link in set.Links)
            {
                var row = new List<UIElement> { PosViews.Button(link.Label, () => Open(set, link)) };
                // Remove saves a copy of the set without that link's id immediately, with no
                // confirmation step.
                if (_canEdit) row.Add(PosViews.Button(_t.RemoveLink, () => SaveAsync(set with { Links = [.. set.Links.Where(l => l.Id != link.Id)] }), Till));
                sheet.Children.Add(PosViews.Row(row));
            }
            if (_canEdit)
            {
                sheet.Children.Add(PosViews.Text(_t.EditTitle));
                sheet.Children.Add(PosViews.Row([PosViews.Text(_t.DomainsLabel), _domains]));
                sheet.Children.Add(PosViews.Row([PosViews.Text(_t.LinkLabel), _label, PosViews.Text(_t.LinkUrl), _url]));
                sheet.Children.Add(PosViews.Row([PosViews.Button(_t.AddLink, () => AddAsync(set), Till)]));
            }
        }
        sheet.Children.Add(PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))));
        return sheet;
    }

    private void Open(PosWebLinkSet set, PosWebLink link)
    {
        // A blocked link only sets a note. An allowed link opens with its URL trimmed.
        if (PosWebLinks.IsAllowed(link.Url, set.Domains)) Till.OpenWeb(link.Url.Trim());
        else
        {
            _note = _t.Blocked;
            Draw();
        }
    }

    /// <summary>The typed link joins the set with the typed domains; a bad label, address or domain is refused.</summary>
    private Task AddAsync(PosWebLinkSet set)
    {
        // Domains come from the text box, not from the loaded set, so adding a link also saves any
        // edits made to the domains.
        var (domains, rejected) = PosWebLinks.ParseDomainsInput(_domains.Text);
        // The checks run in this order: the first rejected domain, then an empty label, then the
        // URL against the parsed domains. The first failure becomes the note, and nothing is
        // saved.
        _note = rejected.Count > 0 ? WebLinksTexts.Fill(_t.ErrDomainBad, "domain", rejected[0])
            : string.IsNullOrWhiteSpace(_label.Text) ? _t.ErrLabel
            : PosWebLinks.Reject(_url.Text, domains) switch
            {
                null => null,
                PosLinkReject.NotHttps => _t.ErrNotHttps,
                PosLinkReject.Credentials => _t.ErrCredentials,
                PosLinkReject.Domain => _t.ErrDomain,
                _ => _t.ErrInvalid,
            };
        if (_note is not null)
        {
            Draw();
            return Task.CompletedTask;
        }
        // The new link gets a fresh id, a trimmed label and a trimmed URL, and goes after the
        // existing links.
        return SaveAsync(new PosWebLinkSet(domains, [.. set.Links, new PosWebLink(PosWebLinks.NewId(), _label.Text.Trim(), _url.Text.Trim())]));
    }

    private async Task SaveAsync(PosWebLinkSet next)
    {
        try
        {
            _set = await Till.WebLinks.SaveAsync(Till.LocationId, next);
            // The fields clear only after a successful save; a failed save keeps the typed text.
            _label.Text = _url.Text = "";
            _note = _t.Saved;
        }
        catch (Exception ex) { _note = _t.SaveFailed + ": " + ex.Message; }
        Draw();
    }
}
