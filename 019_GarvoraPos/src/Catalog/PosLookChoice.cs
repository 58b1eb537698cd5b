namespace Garvora.Pos.Catalog;

/// <summary>The scale + side picks: the device value over the site value, with the
/// defaults scale md, side left as the Point fallback.</summary>
public static class PosLookChoice
{
    /// <summary>
    /// Both sides go through Pc, so a site or device Sm shows as Md.
    /// </summary>
    public static PosChoice<PosUiScale> Scale(PosTakingGeometry? site, PosUiScale? device) =>
        PosCatalogChoice.Resolve(device.HasValue ? Pc(device.Value) : null, Pc(site?.UiScale ?? PosUiScale.Md),
            PosValueOrigin.Point);

    public static PosChoice<PosTicketSide> Side(PosTakingGeometry? site, PosTicketSide? device) =>
        PosCatalogChoice.Resolve(device, site?.TicketSide ?? PosTicketSide.Left, PosValueOrigin.Point);

    /// <summary>Device code -> the choice. Unknown -> null so the caller falls back to
    /// the site value rather than writing an absent key as a md/left pin.</summary>
    public static PosUiScale? ParseScale(string? code) => code switch
    {
        "md" => PosUiScale.Md,
        "lg" => PosUiScale.Lg,
        _ => null,
    };

    public static PosTicketSide? ParseSide(string? code) => code switch
    {
        "left" => PosTicketSide.Left,
        "right" => PosTicketSide.Right,
        _ => null,
    };

    /// <summary>
    /// Pc folds Sm to "md" before encoding.
    /// </summary>
    public static string? Code(PosUiScale? v) => v is null ? null : PosLookCodes.Code(Pc(v.Value));
    public static string? Code(PosTicketSide? v) => v is null ? null : PosLookCodes.Code(v.Value);

    /// <summary>
    /// The pick is two-way: anything but Lg becomes Md.
    /// </summary>
    private static PosUiScale Pc(PosUiScale s) => s == PosUiScale.Lg ? PosUiScale.Lg : PosUiScale.Md;
}

/// <summary>The presentation labels for the md/lg and left/right picks, per language
/// (the part before '-' / '_'); unknown languages get the English defaults. Presentation
/// only — stored codes never vary by locale.</summary>
public sealed record PosLookChoiceStrings(
    string Scale = "Scale", string ScaleNormal = "Normal", string ScaleLarger = "Larger",
    string Side = "Receipt side", string SideRight = "Right", string SideLeft = "Left")
{
    /// <summary>
    /// Every value but Lg is labelled ScaleNormal.
    /// </summary>
    public string ScaleName(PosUiScale v) => v == PosUiScale.Lg ? ScaleLarger : ScaleNormal;
    public string SideName(PosTicketSide v) => v == PosTicketSide.Right ? SideRight : SideLeft;

    /// <summary>
    /// Keys are lower-case language parts only; region variants are matched after For strips them.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, PosLookChoiceStrings> Locales = new(){
        ["ru"] = new("Масштаб", "Обычно", "Крупнее", "Сторона чека", "Справа", "Слева"),
        ["ka"] = new("მასშტაბი", "ჩვეულებრივი", "უფრო დიდი", "ჩეკის მხარე", "მარჯვნივ", "მარცხნივ"),
        ["tr"] = new("Ölçek", "Normal", "Daha büyük", "Fiş tarafı", "Sağda", "Solda"),
        ["es"] = new("Escala", "Normal", "Más grande", "Lado del ticket", "Derecha", "Izquierda"),
        ["pt"] = new("Escala", "Normal", "Maior", "Lado do talão", "Direita", "Esquerda"),
        ["de"] = new("Größe", "Normal", "Größer", "Bon-Seite", "Rechts", "Links"),
        ["fr"] = new("Échelle", "Normale", "Plus grande", "Côté du ticket", "Droite", "Gauche"),
        ["it"] = new("Scala", "Normale", "Più grande", "Lato dello scontrino", "Destra", "Sinistra"),
        ["pl"] = new("Skala", "Normalna", "Większa", "Strona paragonu", "Prawa", "Lewa"),
        ["uk"] = new("Масштаб", "Звичайний", "Більший", "Сторона чека", "Праворуч", "Ліворуч"),
        ["hy"] = new("Մասշտաբ", "Սովորական", "Ավելի մեծ", "Կտրոնի կողմը", "Աջ", "Ձախ"),
        ["az"] = new("Miqyas", "Adi", "Daha böyük", "Çek tərəfi", "Sağda", "Solda"),
        ["kk"] = new("Масштаб", "Қалыпты", "Үлкенірек", "Чек жағы", "Оң жақта", "Сол жақта"),
        ["zh"] = new("缩放", "正常", "较大", "小票位置", "右侧", "左侧"),
        ["ar"] = new("الحجم", "عادي", "أكبر", "جانب الإيصال", "يمين", "يسار"),
    };

    public static PosLookChoiceStrings For(string locale)
    {
        // For example, "pt_BR" becomes "pt" and "zh-Hans-CN" becomes "zh". A null locale becomes
        // "" and gets new English defaults.
        var code = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // "ge" is accepted as an alias of "ka".
        return Locales.TryGetValue(code == "ge" ? "ka" : code, out var v)
            ? v
            : new PosLookChoiceStrings();
    }
}
