using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.Device.Bridge;
using Garvora.Device.UI.Strings;
using Garvora.UI.Controls;

namespace Garvora.Device.UI;

/// <summary>
/// The LAN pairing status strip: the fingerprint check with its match and
/// differ buttons, the certificate-changed card with an optional re-pair
/// button, and the error line. Pure view.
/// </summary>
/// <remarks>
/// <para>
/// Every surface is addressed by an id from <see cref="LanPairIds"/>
/// (<c>{prefix}-fp</c>, <c>-fp-match</c>, <c>-fp-differ</c>,
/// <c>-error</c>, <c>-cert-changed</c>, <c>-repair</c>).
/// </para>
/// <para>
/// <c>onConfirm</c> fires with <c>true</c> on match, <c>false</c> on differ;
/// <c>onRepair</c> fires from the certificate-changed card's button, which is
/// only painted while no fingerprint check is pending.
/// </para>
/// </remarks>
public sealed class LanPairStatus : StackPanel
{
    private readonly LanPairIds _ids;
    private readonly Action<bool> _onConfirm;
    private readonly Action? _onRepair;

    /// <summary>Composes every id from <paramref name="prefix"/>.</summary>
    public LanPairStatus(string prefix, Action<bool> onConfirm, Action? onRepair = null)
        : this(LanPairIds.Of(prefix), onConfirm, onRepair) { }

    public LanPairStatus(LanPairIds ids, Action<bool> onConfirm, Action? onRepair = null)
    {
        ArgumentNullException.ThrowIfNull(ids);
        _ids = ids;
        _onConfirm = onConfirm;
        _onRepair = onRepair;
    }

    /// <summary>Paints <paramref name="state"/> into the strip, discarding the previous frame.</summary>
    public void Render(LanPairState state)
    {
        // Each render rebuilds the strip from scratch; state is never carried over between frames.
        Children.Clear();

        // The certificate-changed card comes before the fingerprint check, so both can show at
        // once, with the warning on top.
        if (state.CertChanged is LanCertChange change)
        {
            var body = new StackPanel();
            body.Children.Add(Text(LanPairStrings.CertChangedTitle, "Garvora.Text.Title"));
            body.Children.Add(Text(
                LanPairStrings.CertChangedBody(LanTls.ShortFingerprint(change.Presented)),
                "Garvora.Text.Body", 6));
            // Re-pair is offered only when a callback exists and no fingerprint check is pending,
            // so two competing decisions are never on screen together.
            if (_onRepair is not null && state.Confirm is null)
            {
                var repair = Button(
                    LanPairStrings.Repair, primary: true, _ids.Repair, _onRepair);
                repair.Margin = new Thickness(0, 10, 0, 0);
                repair.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(repair);
            }
            Border card = Card(body, danger: true);
            card.TestId(_ids.CertChanged);
            Children.Add(card);
        }

        if (state.Confirm is LanPairPending confirm)
        {
            var body = new StackPanel();
            body.Children.Add(Text(LanPairStrings.CheckTitle, "Garvora.Text.Title"));
            // The body is formatted with an empty fingerprint and trailing separators are trimmed,
            // because the fingerprint gets its own monospace line below. The trim set covers the
            // ASCII and full-width colons and the '՝' mark.
            body.Children.Add(Text(
                LanPairStrings.CheckBody("").TrimEnd(' ', ':', '：', '՝'),
                "Garvora.Text.Body", 6));
            TextBlock fp = Text(confirm.ShortFingerprint, "Garvora.Text.Headline", 8);
            // Falls back to Consolas when Cascadia Mono is missing, keeping the fingerprint
            // characters evenly spaced for comparison.
            fp.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            fp.TestId(_ids.Fp);
            body.Children.Add(fp);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button matches = Button(LanPairStrings.Matches, primary: true, _ids.FpMatch, () => _onConfirm(true));
            Button differs = Button(LanPairStrings.Differs, primary: false, _ids.FpDiffer, () => _onConfirm(false));
            // While busy, both answers are disabled so the callback cannot fire twice for one
            // check.
            matches.IsEnabled = differs.IsEnabled = !state.Busy;
            differs.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(matches);
            row.Children.Add(differs);
            body.Children.Add(row);
            // Only this card gets the 8-unit top gap. The certificate card gets no extra gap,
            // since it is always first.
            Children.Add(Card(body, danger: false).Margin8());
        }

        // The error line is painted last and can appear alongside either card.
        if (state.Error is LanPairError error)
        {
            TextBlock line = Text(ErrorText(error), "Garvora.Text.Body", 8);
            line.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            line.TestId(_ids.Error);
            Children.Add(line);
        }
    }

    /// <summary>Maps each pairing error to its message; unknown values fall back to the network message.</summary>
    public static string ErrorText(LanPairError e) => e switch
    {
        LanPairError.Unreachable => LanPairStrings.Unreachable,
        LanPairError.OldBridge => LanPairStrings.OldBridge,
        LanPairError.NoSecure => LanPairStrings.NoSecure,
        LanPairError.InvalidPin => LanPairStrings.InvalidPin,
        LanPairError.RateLimited => LanPairStrings.RateLimited,
        LanPairError.Network => LanPairStrings.Network,
        LanPairError.FpRejected => LanPairStrings.Rejected,
        LanPairError.FpChanged => LanPairStrings.ChangedDuringPair,
        LanPairError.FpEchoAbandoned => LanPairStrings.EchoAbandoned,
        LanPairError.FpEchoLeft => LanPairStrings.EchoLeft,
        _ => LanPairStrings.Network,
    };

    /// <summary>A connection-security caption: the short fingerprint when paired,
    /// the legacy plaintext warning in the danger brush otherwise.</summary>
    public static TextBlock SecurityLine(string? fingerprint)
    {
        TextBlock line = Text(
            fingerprint is { } fp ? LanPairStrings.Secured(LanTls.ShortFingerprint(fp))
            : LanPairStrings.LegacyPlain, "Garvora.Text.Caption");
        // A null fingerprint means the connection is not secured, so only the legacy plaintext
        // line takes the danger brush.
        if (fingerprint is null)
        {
            line.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        }
        return line;
    }

    /// <summary>
    /// top is the gap above the block in device-independent units, and the default of 0 means no
    /// spacing.
    /// </summary>
    private static TextBlock Text(string s, string style, double top = 0)
    {
        var b = new TextBlock
        {
            Text = s, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0),
        };
        b.SetResourceReference(StyleProperty, style);
        return b;
    }

    /// <summary>
    /// A non-primary button keeps the default button style, with no style resource set.
    /// </summary>
    private static Button Button(string label, bool primary, string id, Action onClick)
    {
        var b = new Button { Content = label, MinWidth = 120, Padding = new Thickness(14, 6, 14, 6) };
        if (primary)
        {
            b.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        }
        b.TestId(id);
        b.Click += (_, _) => onClick();
        return b;
    }

    private static Border Card(UIElement child, bool danger)
    {
        // The danger flag only swaps the border brush; padding and the base card style are the
        // same for both kinds.
        var card = new Border { Child = child, Padding = new Thickness(14) };
        card.SetResourceReference(StyleProperty, "Garvora.Card");
        if (danger)
        {
            card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Danger.Brush");
        }
        return card;
    }
}
