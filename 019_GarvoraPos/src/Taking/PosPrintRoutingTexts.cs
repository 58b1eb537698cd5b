/*
 * Holds the bill-printing routing captions for the device settings screen, the per-bill printer
 * picker and the missing-printer message. The property initializers are the English text. Russian,
 * Spanish, Portuguese and Georgian are instances whose object initializers override all fifteen
 * properties. For turns a locale tag into its leading segment and looks it up in a static
 * dictionary. When no entry matches, it falls back to the English instance. Callers receive shared
 * static instances, so a caller wanting altered text must use a with expression, which yields a
 * separate copy.
 */
using System;

namespace Garvora.Pos.Taking
{
    /// <summary>
    /// Per-device print-routing captions: where THIS till/tablet prints the guest
    /// bill, its precheck printer picker and the printer selector dialog.
    /// </summary>
    public sealed record PosPrintRoutingTexts
    {
        /// <summary>
        /// These properties are init-only with English defaults. A locale entry that leaves a
        /// property unset would therefore show English text for it, not null.
        /// </summary>
        public string DeviceTitle { get; init; } = "Bill printer on this device";
        public string DeviceHint { get; init; } = "Where this till or tablet prints the guest bill. Set per device: the bar till prints at the bar, the hall till in the hall — no bridge changes needed.";
        public string DeviceByRole { get; init; } = "Receipt printer of the bridge (default)";
        public string AskOnPrecheck { get; init; } = "Ask which printer every time the bill is printed";
        public string AskOnPrecheckHint { get; init; } = "For waiters with tablets in a large hall: the bill button opens the printer picker.";
        /// <summary>
        /// The text names Garvora Bridge in every locale, so that name stays untranslated in each
        /// entry.
        /// </summary>
        public string NoPrinters { get; init; } = "No printers found: this device has no Garvora Bridge and the location’s bridges have reported none.";
        public string Offline { get; init; } = "offline";
        public string PickTitle { get; init; } = "Print the bill on";
        /// <summary>
        /// Each locale's PickHint quotes that same entry's DeviceTitle word for word. Changing one
        /// caption means changing the other in the same entry.
        /// </summary>
        public string PickHint { get; init; } = "Only this bill. The default printer is set in the device menu → Bill printer on this device.";
        public string PickDevice { get; init; } = "This device";
        public string PickOthers { get; init; } = "Other printers";
        public string PickByRole { get; init; } = "Receipt printer of the bridge";
        public string PickLoading { get; init; } = "Looking for printers…";
        /// <summary>
        /// PrecheckTo and PickLoading end with an ellipsis in every locale, so new translations
        /// should keep it.
        /// </summary>
        public string PrecheckTo { get; init; } = "Bill on printer…";
        public string TargetMissing { get; init; } = "The selected printer was not found at the bridge — choose another printer or print by role";

        /// <summary>
        /// This field must be declared before ByLocale, because static field initializers run in
        /// textual order. Moved below the dictionary, it would still be null when the "en" entry is
        /// built, and For would then return null for unknown locales.
        /// </summary>
        private static readonly PosPrintRoutingTexts En = new();

        /// <summary>
        /// Keys are all lowercase and compared ordinally, which works only because For lowercases
        /// its key before the lookup. An entry added under an uppercase or region-qualified key
        /// such as "pt-BR" could never be found. The dictionary is filled once during type
        /// initialization and afterwards only read, so concurrent For calls perform reads alone.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, PosPrintRoutingTexts> ByLocale =
            new(StringComparer.Ordinal)
            {
                ["en"] = En,
                ["ru"] = new PosPrintRoutingTexts
                {
                    DeviceTitle = "Принтер счёта на этом устройстве",
                    DeviceHint = "Куда эта касса или планшет печатает счёт гостю. Настройка устройства: касса бара печатает в баре, касса зала — в зале, мост перенастраивать не нужно.",
                    DeviceByRole = "Чековый принтер моста (по умолчанию)",
                    AskOnPrecheck = "Спрашивать принтер при каждой печати счёта",
                    AskOnPrecheckHint = "Для официантов с планшетами в большом зале: кнопка счёта сначала открывает выбор принтера.",
                    NoPrinters = "Принтеры не найдены: у устройства нет Garvora Bridge, а мосты точки принтеров не прислали.",
                    Offline = "не в сети",
                    PickTitle = "Напечатать счёт на",
                    PickHint = "Только этот счёт. Принтер по умолчанию — меню устройства → «Принтер счёта на этом устройстве».",
                    PickDevice = "Это устройство",
                    PickOthers = "Другие принтеры",
                    PickByRole = "Чековый принтер моста",
                    PickLoading = "Ищем принтеры…",
                    PrecheckTo = "Счёт на принтер…",
                    TargetMissing = "Выбранный принтер не найден у моста — выберите другой или печатайте по роли",
                },
                ["es"] = new PosPrintRoutingTexts
                {
                    DeviceTitle = "Impresora de cuentas en este dispositivo",
                    DeviceHint = "Dónde imprime la cuenta del cliente esta caja o tablet. Se configura por dispositivo: la caja de la barra imprime en la barra y la del salón, en el salón — sin cambiar el puente.",
                    DeviceByRole = "Impresora de recibos del puente (predeterminada)",
                    AskOnPrecheck = "Preguntar qué impresora usar cada vez que se imprima la cuenta",
                    AskOnPrecheckHint = "Para meseros con tablets en un salón grande: el botón de cuenta abre el selector de impresoras.",
                    NoPrinters = "No se encontraron impresoras: este dispositivo no tiene Garvora Bridge y los puentes del local no han informado de ninguna.",
                    Offline = "sin conexión",
                    PickTitle = "Imprimir la cuenta en",
                    PickHint = "Solo esta cuenta. La impresora predeterminada se configura en el menú del dispositivo → Impresora de cuentas en este dispositivo.",
                    PickDevice = "Este dispositivo",
                    PickOthers = "Otras impresoras",
                    PickByRole = "Impresora de recibos del puente",
                    PickLoading = "Buscando impresoras…",
                    PrecheckTo = "Cuenta en impresora…",
                    TargetMissing = "El puente no encontró la impresora seleccionada — elija otra o imprima por rol",
                },
                ["pt"] = new PosPrintRoutingTexts
                {
                    DeviceTitle = "Impressora de contas neste dispositivo",
                    DeviceHint = "Onde este caixa ou tablet imprime a conta do cliente. Configuração por dispositivo: o caixa do bar imprime no bar e o do salão, no salão — sem alterar a ponte.",
                    DeviceByRole = "Impressora de recibos da ponte (padrão)",
                    AskOnPrecheck = "Perguntar qual impressora usar a cada impressão da conta",
                    AskOnPrecheckHint = "Para garçons com tablets em um salão grande: o botão da conta abre o seletor de impressoras.",
                    NoPrinters = "Nenhuma impressora encontrada: este dispositivo não tem Garvora Bridge e as pontes da unidade não informaram nenhuma.",
                    Offline = "offline",
                    PickTitle = "Imprimir a conta em",
                    PickHint = "Somente esta conta. A impressora padrão é definida no menu do dispositivo → Impressora de contas neste dispositivo.",
                    PickDevice = "Este dispositivo",
                    PickOthers = "Outras impressoras",
                    PickByRole = "Impressora de recibos da ponte",
                    PickLoading = "Buscando impressoras…",
                    PrecheckTo = "Conta na impressora…",
                    TargetMissing = "A ponte não encontrou a impressora selecionada — escolha outra ou imprima por função",
                },
                ["ka"] = new PosPrintRoutingTexts
                {
                    DeviceTitle = "ანგარიშის პრინტერი ამ მოწყობილობაზე",
                    DeviceHint = "სად ბეჭდავს ეს სალარო ან პლანშეტი სტუმრის ანგარიშს. პარამეტრი თითოეული მოწყობილობისთვისაა: ბარის სალარო ბარში ბეჭდავს, დარბაზის — დარბაზში; ხიდის ხელახლა გამართვა საჭირო არ არის.",
                    DeviceByRole = "ხიდის ჩეკის პრინტერი (ნაგულისხმევი)",
                    AskOnPrecheck = "ანგარიშის ყოველი ბეჭდვისას პრინტერის არჩევა",
                    AskOnPrecheckHint = "დიდ დარბაზში პლანშეტით მომუშავე მიმტანებისთვის: ანგარიშის ღილაკი ჯერ პრინტერის არჩევის ფანჯარას ხსნის.",
                    NoPrinters = "პრინტერები ვერ მოიძებნა: მოწყობილობას Garvora Bridge არ აქვს და ობიექტის ხიდებს პრინტერების მონაცემები არ გამოუგზავნიათ.",
                    Offline = "ქსელში არ არის",
                    PickTitle = "ანგარიშის ბეჭდვა პრინტერზე",
                    PickHint = "მხოლოდ ეს ანგარიში. ნაგულისხმევი პრინტერი მითითებულია მოწყობილობის მენიუში → „ანგარიშის პრინტერი ამ მოწყობილობაზე“.",
                    PickDevice = "ეს მოწყობილობა",
                    PickOthers = "სხვა პრინტერები",
                    PickByRole = "ხიდის ჩეკის პრინტერი",
                    PickLoading = "პრინტერების ძიება…",
                    PrecheckTo = "ანგარიში პრინტერზე…",
                    TargetMissing = "ხიდმა არჩეული პრინტერი ვერ იპოვა — აირჩიეთ სხვა ან დაბეჭდეთ როლის მიხედვით",
                },
            };

        /// <summary>Strings for the POS UI / receipt locale, English by default.</summary>
        public static PosPrintRoutingTexts For(string locale)
        {
            // Null becomes an empty string. The tag is then trimmed, lowercased with the invariant
            // culture and cut at the first '-' or '_'. For example, " pt-BR " gives "pt" and
            // "RU_ru" gives "ru". Split always yields at least one element, so index 0 exists even
            // for "" or "-x"; both give "" and miss the lookup.
            var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
            // Any key without an entry, such as "de" or "", gets the shared English instance
            // rather than null or an exception.
            return ByLocale.TryGetValue(key, out var t) ? t : En;
        }
    }
}
