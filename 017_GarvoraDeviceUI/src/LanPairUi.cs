using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Garvora.Device.Bridge;
using Garvora.Device.UI.Strings;
using Garvora.UI.Localization;

namespace Garvora.Device.UI;

/// <summary>
/// The ids <see cref="LanPairStatus.Render"/> tags every surface with.
/// </summary>
public sealed record LanPairIds(
    string Fp, string FpMatch, string FpDiffer, string Error, string CertChanged, string Repair)
{
    /// <summary>The spelling every LAN wiring uses — <c>{prefix}-fp</c>,
    /// <c>-fp-match</c>, <c>-fp-differ</c>, <c>-error</c>, <c>-cert-changed</c>, <c>-repair</c>.</summary>
    public static LanPairIds Of(string prefix)
        => new(prefix + "-fp", prefix + "-fp-match", prefix + "-fp-differ",
            prefix + "-error", prefix + "-cert-changed", prefix + "-repair");

    /// <summary>Passes a test id through unchanged.</summary>
    public static string Tag(string testId) => testId;
}

/// <summary>
/// Shared fluent helpers for the LAN pairing views.
/// </summary>
internal static class LanPairUiExtensions
{
    /// <summary>
    /// Sets only the top margin to 8 and overwrites any margin already on the element. It returns
    /// the element so the call can sit inline in Children.Add.
    /// </summary>
    public static T Margin8<T>(this T el) where T : FrameworkElement
    {
        el.Margin = new Thickness(0, 8, 0, 0);
        return el;
    }
}
