/*
 * Supplies the labels for the billed right dock: the record's parameter defaults are the English
 * wording, and a static table holds one full instance per other language. For turns a culture
 * string such as "de-AT" into a base language code and returns that language's instance, or the
 * shared English instance when no entry matches. Callers read the labels from whichever instance
 * they get and never build one per call.
 */
using System.Collections.Generic;

namespace Garvora.Pos.Catalog;

/// <summary>The billed right-dock's translatable bits. English canon with the locale overlay.
/// Human-coined wordings live here, never in any machinery.</summary>
public sealed record PosTicketDockTexts(
    string PayCard = "Cashless",
    string BillQr = "Take to device",
    string QrTitle = "Take this bill to your device",
    string QrHint = "Scan with the register camera on your device — this bill will open",
    string QrDone = "Done",
    string PayMore = "Other payment methods",
    string TablePick = "Choose a table",
    string OpenShort = "Open")
{
    /// <summary>
    /// Built from the parameter defaults alone, so it is the English set. For returns this same
    /// shared instance whenever the lookup misses, including for "en" itself, which has no table
    /// entry.
    /// </summary>
    public static readonly PosTicketDockTexts En = new();

    /// <summary>
    /// Keys are lowercase base language codes, matching what For produces after trimming a region
    /// part. Entries pass arguments by position, so they must follow the record's parameter order;
    /// reordering parameters would put strings under the wrong labels. A parameter added with a
    /// default would show its English text in every entry that leaves it out.
    /// </summary>
    private static readonly Dictionary<string, PosTicketDockTexts> Table = new()
    {
        ["ru"] = new("Безналичные", "Забрать на устройство", "Забрать счёт на своё устройство",
            "Отсканируйте камерой кассы на своём устройстве — откроется этот счёт",
            "Готово", "Другие способы оплаты", "Выберите стол", "Открытые"),
        ["ka"] = new("უნაღდო", "მოწყობილობაზე გადატანა", "ანგარიშის გადატანა თქვენს მოწყობილობაზე",
            "დაასკანერეთ სალაროს კამერით თქვენს მოწყობილობაზე — გაიხსნება ეს ანგარიში",
            "მზადაა", "გადახდის სხვა ხერხები", "აირჩიეთ მაგიდა", "ღია"),
        ["tr"] = new("Kartla / nakitsiz", "Cihaza al", "Bu hesabı cihazınıza alın",
            "Cihazınızdaki kasa kamerasıyla tarayın — bu hesap açılacak",
            "Tamam", "Diğer ödeme yöntemleri", "Masa seçin", "Açık"),
        ["es"] = new("Sin efectivo", "Llevar al dispositivo", "Lleve esta cuenta a su dispositivo",
            "Escanee con la cámara de la caja en su dispositivo: se abrirá esta cuenta",
            "Listo", "Otros métodos de pago", "Elija una mesa", "Abiertas"),
        ["pt"] = new("Sem numerário", "Levar para o dispositivo", "Leve esta conta para o seu dispositivo",
            "Digitalize com a câmara da caixa no seu dispositivo — esta conta abre-se",
            "Concluído", "Outros métodos de pagamento", "Escolha uma mesa", "Abertas"),
        ["de"] = new("Bargeldlos", "Aufs Gerät holen", "Diese Rechnung aufs eigene Gerät holen",
            "Mit der Kassenkamera auf Ihrem Gerät scannen – diese Rechnung öffnet sich",
            "Fertig", "Andere Zahlungsarten", "Tisch wählen", "Offen"),
        ["fr"] = new("Sans espèces", "Prendre sur l’appareil", "Prendre cette addition sur votre appareil",
            "Scannez avec la caméra de caisse de votre appareil — cette addition s’ouvrira",
            "Terminé", "Autres moyens de paiement", "Choisir une table", "Ouvertes"),
        ["it"] = new("Senza contanti", "Porta sul dispositivo", "Porta questo conto sul tuo dispositivo",
            "Scansiona con la fotocamera della cassa sul tuo dispositivo: si aprirà questo conto",
            "Fatto", "Altri metodi di pagamento", "Scegli un tavolo", "Aperti"),
        ["pl"] = new("Bezgotówkowo", "Przenieś na urządzenie", "Przenieś ten rachunek na swoje urządzenie",
            "Zeskanuj kamerą kasy na swoim urządzeniu — otworzy się ten rachunek",
            "Gotowe", "Inne metody płatności", "Wybierz stolik", "Otwarte"),
        ["uk"] = new("Безготівкові", "Забрати на пристрій", "Забрати рахунок на свій пристрій",
            "Відскануйте камерою каси на своєму пристрої — відкриється цей рахунок",
            "Готово", "Інші способи оплати", "Оберіть стіл", "Відкриті"),
        ["hy"] = new("Անկանխիկ", "Տանել սարքի վրա", "Տարեք այս հաշիվը ձեր սարքի վրա",
            "Սկանավորեք ձեր սարքի դրամարկղի տեսախցիկով — կբացվի այս հաշիվը",
            "Պատրաստ է", "Վճարման այլ եղանակներ", "Ընտրեք սեղան", "Բաց"),
        ["az"] = new("Nağdsız", "Cihaza götür", "Bu hesabı öz cihazınıza götürün",
            "Cihazınızdakı kassa kamerası ilə skan edin — bu hesab açılacaq",
            "Hazırdır", "Digər ödəniş üsulları", "Masa seçin", "Açıq"),
        ["kk"] = new("Қолма-қолсыз", "Құрылғыға алу", "Бұл шотты өз құрылғыңызға алыңыз",
            "Құрылғыңыздағы касса камерасымен сканерлеңіз — осы шот ашылады",
            "Дайын", "Басқа төлем тәсілдері", "Үстелді таңдаңыз", "Ашық"),
        ["zh"] = new("非现金", "转到设备", "将此账单转到您的设备",
            "用您设备上的收银相机扫描——将打开此账单",
            "完成", "其他付款方式", "选择餐桌", "未结"),
        ["ar"] = new("بدون نقد", "نقل إلى الجهاز", "انقل هذا الحساب إلى جهازك",
            "امسح بكاميرا نقطة البيع على جهازك — سيُفتح هذا الحساب",
            "تم", "طرق دفع أخرى", "اختر طاولة", "المفتوحة"),
    };

    /// <summary>The culture's table; an unknown culture falls back to English.</summary>
    public static PosTicketDockTexts For(string? lang)
    {
        // Null becomes "en". The split cuts at the first '-' or '_' and keeps only the part before
        // it, so "pt-BR" gives "pt" and "zh_Hans" gives "zh". Lowercasing with the invariant
        // culture makes "DE" match "de". An empty string stays empty, finds no entry, and so falls
        // back to English.
        var code = (lang ?? "en").Split('-', '_')[0].ToLowerInvariant();
        // "ge" is remapped to "ka" before the lookup, so "ge-GE" returns the "ka" entry. Any code
        // not in the table, such as "nl" or "en", returns En.
        return Table.TryGetValue(code == "ge" ? "ka" : code, out var texts) ? texts : En;
    }
}
