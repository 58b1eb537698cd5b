using System;
using System.Collections.Generic;

namespace Garvora.Pos.Display;

/// <summary>
/// The fixed screen wording of the supported locales (<b>ru, ka, tr, es, pt, de, fr, it, pl, uk, hy,
/// az, kk, zh, ar</b>) — thank-you line, saved-amount template, to-pay line. The site-set wording
/// (<c>thanks.text</c>) is resolved by <see cref="CustomerScreenPictures"/>; these are the defaults.
/// </summary>
public sealed record CustomerScreenTexts(
    string Thanks = "Thank you!",
    string Saved = "You saved {amount}",
    string ToPay = "To pay")
{
    /// <summary>The saved-amount line: the template with the figure spliced in.</summary>
    public string SavedLine(string amount) => Saved.Replace("{amount}", amount, StringComparison.Ordinal);

    /// <summary>
    /// Keys are lowercase and matched ordinally. For lowercases the tag, so any new key must be
    /// lowercase too.
    /// </summary>
    private static readonly Dictionary<string, CustomerScreenTexts> Locales = new(StringComparer.Ordinal)
    {
        ["ru"] = new("Спасибо!", "Вы сэкономили {amount}", "К оплате"),
        ["ka"] = new("გმადლობთ!", "დაზოგეთ {amount}", "გადასახდელი"),
        ["tr"] = new("Teşekkürler!", "Tasarrufunuz: {amount}", "Ödenecek"),
        ["es"] = new("¡Gracias!", "Ha ahorrado {amount}", "A pagar"),
        ["pt"] = new("Obrigado!", "Você economizou {amount}", "A pagar"),
        ["de"] = new("Vielen Dank!", "Sie sparen {amount}", "Zu zahlen"),
        ["fr"] = new("Merci !", "Vous économisez {amount}", "À payer"),
        ["it"] = new("Grazie!", "Hai risparmiato {amount}", "Da pagare"),
        ["pl"] = new("Dziękujemy!", "Oszczędzasz {amount}", "Do zapłaty"),
        ["uk"] = new("Дякуємо!", "Ви заощадили {amount}", "До сплати"),
        ["hy"] = new("Շնորհակալություն!", "Դուք խնայեցիք {amount}", "Վճարման ենթակա"),
        ["az"] = new("Təşəkkür edirik!", "Qənaətiniz: {amount}", "Ödəniləcək"),
        ["kk"] = new("Рақмет!", "Үнемдедіңіз: {amount}", "Төлеуге"),
        ["zh"] = new("谢谢！", "已为您节省 {amount}", "应付"),
        ["ar"] = new("شكرًا لك!", "وفّرت {amount}", "المبلغ المستحق"),
    };

    /// <summary>
    /// Wording for a locale code (the POS’s locale tag, e.g. <c>"ru"</c>, <c>"ka-GE"</c>); an unknown locale gets
    /// English.
    /// </summary>
    public static CustomerScreenTexts For(string? locale)
    {
        // "ka-GE" and "pt_BR" reduce to "ka" and "pt". Null or empty becomes "", which misses and
        // falls to English. Split always yields at least one element, so [0] exists.
        var tag = (locale ?? "").ToLowerInvariant().Split('-', '_')[0];
        // A bare "ge" tag is taken as Georgian.
        if (tag == "ge") tag = "ka";
        // Unknown tags get a new English instance on each call.
        return Locales.TryGetValue(tag, out var texts) ? texts : new();
    }
}
