namespace Garvora.UI.Theme;



/// <summary>
/// Maps domain enums to color keys of the unified palette.
/// </summary>
public static class StatusToneKeys
{
    /// <summary>
    /// Tones without their own entry, including Neutral and any undefined value, fall back to the
    /// muted text key, so an Offline banner's tone renders muted.
    /// </summary>
    public static string Of(StatusTone tone) => tone switch
    {
        StatusTone.Brand => "Garvora.Brand.Brand",
        StatusTone.Success => "Garvora.Brand.Success",
        StatusTone.Warning => "Garvora.Brand.Warning",
        StatusTone.Danger => "Garvora.Brand.Danger",
        StatusTone.Info => "Garvora.Brand.Info",
        StatusTone.Accent => "Garvora.Brand.Accent",
        _ => "Garvora.Brand.TextMuted",
    };
    /// <summary>
    /// StateBanner semantic value: offline is neutral, others align to related tone.
    /// </summary>
    public static StatusTone Of(StateBannerKind kind) => kind switch
    {
        StateBannerKind.Offline => StatusTone.Neutral,
        StateBannerKind.Waiting => StatusTone.Warning,
        StateBannerKind.Unfinished => StatusTone.Danger,
        StateBannerKind.Error => StatusTone.Danger,
        _ => StatusTone.Info,
    };
    /// <summary>
    /// The background key corresponding to the StateBanner kind.
    /// </summary>
    public static string BannerFill(StateBannerKind kind) => kind switch
    {
        StateBannerKind.Offline => "Garvora.Brand.TextMutedLight",
        StateBannerKind.Waiting => "Garvora.Delivery.Warn",
        StateBannerKind.Unfinished => "Garvora.Brand.Danger",
        StateBannerKind.Error => "Garvora.Brand.Danger",
        _ => "Garvora.Brand.InfoLight",
    };
    /// <summary>
    /// Unfinished and Error share this glyph, as they share tone and fill, so the two banners look
    /// identical. Unlisted kinds get the same default as the Info fallbacks.
    /// </summary>
    public static string Glyph(StateBannerKind kind) => kind switch
    {
        StateBannerKind.Offline => "\uE753",
        StateBannerKind.Waiting => "\uE895",
        StateBannerKind.Unfinished => "\uE783",
        StateBannerKind.Error => "\uE783",
        _ => "\uE946",
    };
}
