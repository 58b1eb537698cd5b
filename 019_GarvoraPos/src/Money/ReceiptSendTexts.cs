/*
 * Supplies the customer-facing texts for sending a receipt copy, in English by default and in a
 * few other languages, as one immutable record per language. Each property starts with its English
 * text, and each locale entry in the static table overrides only the properties it sets, so an
 * omitted one falls back to English. A caller first picks a record with ForLocale from a locale
 * tag, then reads its properties, turns a ReceiptSendError into a message with Error, and replaces
 * named placeholders such as {to} with Fill. The records are shared static instances, and their
 * init-only properties cannot be changed after creation, so the same object can be handed to every
 * caller without copying.
 */
using System;
using System.Collections.Generic;

namespace Garvora.Pos.Money;

/// <summary>
/// Properties are init-only, so a variant can be built with an object initializer or a
/// with-expression; a with-expression yields a new record and leaves the shared instance as it is.
/// </summary>
public sealed record ReceiptSendTexts
{
    /// <summary>
    /// Every default in this record is the English text; En is built from these defaults alone, and
    /// each other locale starts from them too.
    /// </summary>
    public string Command { get; init; } = "Send receipt";
    public string CommandHint { get; init; } = "E-mail or text the customer a copy of the receipt, or show a QR code with a link to it.";
    public string ContactLabel { get; init; } = "Receipt to e-mail or phone";
    public string ContactPlaceholder { get; init; } = "name@mail.com or +1 555…";
    public string ContactHintCopy { get; init; } = "After payment the customer gets a copy of the receipt.";
    public string ContactHintOfd { get; init; } = "The till puts the contact into the fiscal receipt — the receipt is sent by the fiscal data operator.";
    /// <summary>
    /// A single text for a contact that matches neither form, separate from ErrorInvalidEmail and
    /// ErrorInvalidPhone, which Error returns per error value.
    /// </summary>
    public string ContactInvalid { get; init; } = "Enter an e-mail or a phone number.";
    /// <summary>
    /// Holds the {to} placeholder, which stays literal until a caller passes this text through Fill
    /// with the name "to"; the same holds for DeliveredOfd, DeliveredCopy and SentTo.
    /// </summary>
    public string UseCustomer { get; init; } = "Customer’s phone {to}";
    public string Paperless { get; init; } = "Don’t print a paper receipt";
    public string PaperlessHint { get; init; } = "Only electronic: the customer gave the contact before payment.";
    /// <summary>
    /// DeliveredOfd and ContactHintOfd describe the fiscal-receipt path, while DeliveredCopy and
    /// ContactHintCopy describe the seller's copy; the record only holds both pairs and does not
    /// choose between them.
    /// </summary>
    public string DeliveredOfd { get; init; } = "The fiscal receipt will be sent to {to}";
    public string DeliveredCopy { get; init; } = "Receipt copy sent to {to}";
    public string DeliveryFailed { get; init; } = "Could not send the receipt copy — send it again from “Send receipt”.";
    public string SendButton { get; init; } = "Send receipt";
    public string QrButton { get; init; } = "QR code";
    public string Title { get; init; } = "Send receipt";
    /// <summary>
    /// Uses the {num} placeholder, filled through Fill with the name "num"; the Georgian and
    /// Russian entries write the number sign as № instead of #.
    /// </summary>
    public string ReceiptLine { get; init; } = "Receipt #{num}";
    public string PickOther { get; init; } = "Another receipt";
    public string PickPlaceholder { get; init; } = "Receipt number";
    public string PickNotFound { get; init; } = "No receipt with this number at this location.";
    public string NoReceipt { get; init; } = "No receipt yet on this till — enter the receipt number.";
    public string PendingReceipt { get; init; } = "The receipt is not on the server yet (no connection). Send it when the till is back online.";
    public string Loading { get; init; } = "Loading receipts…";
    public string EmailLabel { get; init; } = "E-mail";
    public string EmailPlaceholder { get; init; } = "name@mail.com";
    public string SendEmail { get; init; } = "Send";
    public string PhoneLabel { get; init; } = "Phone (SMS)";
    public string PhonePlaceholder { get; init; } = "+1 555 010 0123";
    public string SendSms { get; init; } = "Send SMS";
    /// <summary>
    /// The longer text that also points to e-mail and the QR code, while ErrorSmsUnavailable, which
    /// Error returns, carries only the first clause.
    /// </summary>
    public string SmsUnavailable { get; init; } = "Texting receipts is not available here — use e-mail or the QR code.";
    public string SentTo { get; init; } = "Sent to {to} ({n} of {max})";
    public string QrTitle { get; init; } = "QR code";
    public string QrHint { get; init; } = "The customer scans it with a phone camera and opens the receipt.";
    public string QrShow { get; init; } = "Show QR code";
    public string CopyLink { get; init; } = "Copy link";
    public string LinkCopied { get; init; } = "Link copied";
    /// <summary>
    /// Every shown locale sets this note, so no entry falls back to the English text for it.
    /// </summary>
    public string RuCopyNote { get; init; } = "This is the seller’s copy of the receipt, not the fiscal receipt: the fiscal receipt is e-mailed by the till only for a contact entered before payment.";
    public string Close { get; init; } = "Close";
    public string Setting { get; init; } = "Receipt contact at payment";
    public string SettingHint { get; init; } = "A field in the payment window: the customer’s e-mail or phone for the receipt (in Russia it goes into the fiscal receipt).";
    public string ErrorInvalidEmail { get; init; } = "Check the e-mail address.";
    public string ErrorInvalidPhone { get; init; } = "Check the phone number (with the country code).";
    /// <summary>
    /// The Error* properties are the results of Error; ErrorFailed also serves every enum value
    /// that Error does not list by name.
    /// </summary>
    public string ErrorSendLimit { get; init; } = "This receipt has already been sent the maximum number of times.";
    public string ErrorSmsUnavailable { get; init; } = "Texting receipts is not available here.";
    public string ErrorNoPublicLink { get; init; } = "The location has no storefront address yet, so there is no link to the receipt.";
    public string ErrorReceiptNotFound { get; init; } = "The receipt was not found.";
    public string ErrorForbidden { get; init; } = "You have no right to send receipts.";
    public string ErrorFailed { get; init; } = "Could not send. Check the connection and try again.";

    /// <summary>
    /// Maps a send error to this record's text for it with a switch expression. Seven enum values
    /// have their own arm; any other value, such as an undefined number cast to ReceiptSendError,
    /// falls through the discard arm to ErrorFailed, so the method does not throw for an unlisted
    /// value. Because it reads this instance's properties, the message comes out in whatever
    /// language the record was chosen for.
    /// </summary>
    public string Error(ReceiptSendError e) => e switch
    {
        ReceiptSendError.InvalidEmail => ErrorInvalidEmail,
        ReceiptSendError.InvalidPhone => ErrorInvalidPhone,
        ReceiptSendError.SendLimit => ErrorSendLimit,
        ReceiptSendError.SmsUnavailable => ErrorSmsUnavailable,
        ReceiptSendError.NoPublicLink => ErrorNoPublicLink,
        ReceiptSendError.ReceiptNotFound => ErrorReceiptNotFound,
        ReceiptSendError.Forbidden => ErrorForbidden,
        _ => ErrorFailed
    };

    /// <summary>
    /// Built only from the property defaults, so it is the English record; it is stored under "en"
    /// and also returned by ForLocale for any key the table lacks. It must be declared above
    /// ByLocale because static field initializers run in textual order; declared below, it would
    /// still be null when the "en" entry is stored.
    /// </summary>
    private static readonly ReceiptSendTexts En = new();

    private static readonly Dictionary<string, ReceiptSendTexts> ByLocale = new(StringComparer.Ordinal)
    {
        ["en"] = En,
        ["es"] = new ReceiptSendTexts
        {
            Command = "Enviar recibo",
            CommandHint = "Envía al cliente una copia del recibo por correo electrónico o SMS, o muestra un código QR con el enlace.",
            ContactLabel = "Recibo por correo o teléfono",
            ContactPlaceholder = "name@mail.com o +1 555…",
            ContactHintCopy = "Después del pago, el cliente recibe una copia del recibo.",
            ContactHintOfd = "La caja incluye el contacto en la factura fiscal — el operador de datos fiscales se encarga de enviarla.",
            ContactInvalid = "Ingresa un correo electrónico o un número de teléfono.",
            UseCustomer = "Teléfono del cliente: {to}",
            Paperless = "No imprimir recibo en papel",
            PaperlessHint = "Solo electrónico: el cliente proporcionó el contacto antes del pago.",
            DeliveredOfd = "La factura fiscal se enviará a {to}",
            DeliveredCopy = "Copia del recibo enviada a {to}",
            DeliveryFailed = "No se pudo enviar la copia del recibo — vuelve a enviarla desde “Enviar recibo”.",
            SendButton = "Enviar recibo",
            QrButton = "Código QR",
            Title = "Enviar recibo",
            ReceiptLine = "Recibo #{num}",
            PickOther = "Otro recibo",
            PickPlaceholder = "Número de recibo",
            PickNotFound = "No hay un recibo con este número en este local.",
            NoReceipt = "Aún no hay recibos en esta caja — ingresa el número de recibo.",
            PendingReceipt = "El recibo aún no está en el servidor (sin conexión). Envíalo cuando la caja vuelva a estar en línea.",
            Loading = "Cargando recibos…",
            EmailLabel = "Correo electrónico",
            SendEmail = "Enviar",
            PhoneLabel = "Teléfono (SMS)",
            SendSms = "Enviar SMS",
            SmsUnavailable = "El envío de recibos por SMS no está disponible aquí — usa el correo electrónico o el código QR.",
            SentTo = "Enviado a {to} ({n} de {max})",
            QrTitle = "Código QR",
            QrHint = "El cliente lo escanea con la cámara del celular y abre el recibo.",
            QrShow = "Mostrar código QR",
            CopyLink = "Copiar enlace",
            LinkCopied = "Enlace copiado",
            RuCopyNote = "Esta es la copia del recibo del vendedor, no la factura fiscal: la caja solo envía la factura fiscal por correo al contacto ingresado antes del pago.",
            Close = "Cerrar",
            Setting = "Contacto para el recibo al pagar",
            SettingHint = "Un campo en la ventana de pago: correo o teléfono del cliente para enviarle el recibo (en Rusia se incluye en la factura fiscal).",
            ErrorInvalidEmail = "Revisa la dirección de correo electrónico.",
            ErrorInvalidPhone = "Revisa el número de teléfono (con código de país).",
            ErrorSendLimit = "Este recibo ya alcanzó el número máximo de envíos.",
            ErrorSmsUnavailable = "El envío de recibos por SMS no está disponible aquí.",
            ErrorNoPublicLink = "El local aún no tiene dirección de su sitio de ventas, por lo que no hay enlace al recibo.",
            ErrorReceiptNotFound = "No se encontró el recibo.",
            ErrorForbidden = "No tienes permiso para enviar recibos.",
            ErrorFailed = "No se pudo enviar. Revisa la conexión e inténtalo de nuevo."
        },
        ["ka"] = new ReceiptSendTexts
        {
            Command = "ჩეკის გაგზავნა",
            CommandHint = "გაუგზავნეთ მყიდველს ჩეკის ასლი ელფოსტით ან SMS-ით, ან აჩვენეთ ჩეკის ბმულის QR-კოდი.",
            ContactLabel = "ჩეკი ელფოსტაზე ან ტელეფონზე",
            ContactPlaceholder = "name@mail.com ან +1 555…",
            ContactHintCopy = "გადახდის შემდეგ მყიდველი ჩეკის ასლს მიიღებს.",
            ContactHintOfd = "სალარო საკონტაქტო მონაცემებს ფისკალურ ჩეკში გადასცემს — ელექტრონულ ჩეკს ფისკალური მონაცემების ოპერატორი გაგზავნის.",
            ContactInvalid = "შეიყვანეთ ელფოსტა ან ტელეფონის ნომერი.",
            UseCustomer = "კლიენტის ტელეფონი {to}",
            Paperless = "ქაღალდის ჩეკი არ დაიბეჭდოს",
            PaperlessHint = "მხოლოდ ელექტრონული: მყიდველმა საკონტაქტო მონაცემები გადახდამდე მოგვაწოდა.",
            DeliveredOfd = "ფისკალური ჩეკი გაიგზავნება: {to}",
            DeliveredCopy = "ჩეკის ასლი გაგზავნილია: {to}",
            DeliveryFailed = "ჩეკის ასლის გაგზავნა ვერ მოხერხდა — ხელახლა გაგზავნეთ ღილაკით „ჩეკის გაგზავნა“.",
            SendButton = "ჩეკის გაგზავნა",
            QrButton = "QR-კოდი",
            Title = "ჩეკის გაგზავნა",
            ReceiptLine = "ჩეკი №{num}",
            PickOther = "სხვა ჩეკი",
            PickPlaceholder = "ჩეკის ნომერი",
            PickNotFound = "ამ ობიექტზე ამ ნომრით ჩეკი არ არის.",
            NoReceipt = "ამ სალაროზე ჯერ ჩეკი არ არის — შეიყვანეთ ჩეკის ნომერი.",
            PendingReceipt = "ჩეკი ჯერ სერვერზე არ არის (კავშირი არ არის). გაგზავნეთ, როცა სალარო კვლავ დაუკავშირდება ქსელს.",
            Loading = "ჩეკები იტვირთება…",
            EmailLabel = "ელფოსტა",
            SendEmail = "გაგზავნა",
            PhoneLabel = "ტელეფონი (SMS)",
            SendSms = "SMS-ის გაგზავნა",
            SmsUnavailable = "აქ ჩეკის SMS-ით გაგზავნა მიუწვდომელია — გამოიყენეთ ელფოსტა ან QR-კოდი.",
            SentTo = "გაგზავნილია: {to} ({n} / {max})",
            QrTitle = "QR-კოდი",
            QrHint = "მყიდველი ტელეფონის კამერით ასკანერებს კოდს და ჩეკს ხსნის.",
            QrShow = "QR-კოდის ჩვენება",
            CopyLink = "ბმულის კოპირება",
            LinkCopied = "ბმული დაკოპირდა",
            RuCopyNote = "ეს გამყიდველის ჩეკის ასლია და არა ფისკალური ჩეკი: ელექტრონულ ფისკალურ ჩეკს სალარო მხოლოდ გადახდამდე შეყვანილ საკონტაქტო მისამართზე გზავნის.",
            Close = "დახურვა",
            Setting = "ჩეკის საკონტაქტო მონაცემები გადახდისას",
            SettingHint = "ველი გადახდის ფანჯარაში: მყიდველის ელფოსტა ან ტელეფონი ჩეკისთვის (რუსეთში მონაცემი ფისკალურ ჩეკში გადადის).",
            ErrorInvalidEmail = "შეამოწმეთ ელფოსტის მისამართი.",
            ErrorInvalidPhone = "შეამოწმეთ ტელეფონის ნომერი (ქვეყნის კოდით).",
            ErrorSendLimit = "ეს ჩეკი უკვე გაგზავნილია დასაშვები რაოდენობით.",
            ErrorSmsUnavailable = "აქ ჩეკის SMS-ით გაგზავნა მიუწვდომელია.",
            ErrorNoPublicLink = "ობიექტს ჯერ ვიტრინის მისამართი არ აქვს — ჩეკის ბმული არ არსებობს.",
            ErrorReceiptNotFound = "ჩეკი ვერ მოიძებნა.",
            ErrorForbidden = "ჩეკების გაგზავნის უფლება არ გაქვთ.",
            ErrorFailed = "გაგზავნა ვერ მოხერხდა. შეამოწმეთ კავშირი და სცადეთ ხელახლა."
        },
        ["pt"] = new ReceiptSendTexts
        {
            Command = "Enviar recibo",
            CommandHint = "Envie uma cópia do recibo ao cliente por e-mail ou SMS, ou mostre um código QR com o link.",
            ContactLabel = "Recibo por e-mail ou telefone",
            ContactPlaceholder = "name@mail.com ou +1 555…",
            ContactHintCopy = "Após o pagamento, o cliente recebe uma cópia do recibo.",
            ContactHintOfd = "O caixa inclui o contato na nota fiscal — o operador de dados fiscais é responsável pelo envio.",
            ContactInvalid = "Digite um e-mail ou número de telefone.",
            UseCustomer = "Telefone do cliente: {to}",
            Paperless = "Não imprimir recibo em papel",
            PaperlessHint = "Somente eletrônico: o cliente informou o contato antes do pagamento.",
            DeliveredOfd = "A nota fiscal será enviada para {to}",
            DeliveredCopy = "Cópia do recibo enviada para {to}",
            DeliveryFailed = "Não foi possível enviar a cópia do recibo — envie novamente em “Enviar recibo”.",
            SendButton = "Enviar recibo",
            QrButton = "Código QR",
            Title = "Enviar recibo",
            ReceiptLine = "Recibo #{num}",
            PickOther = "Outro recibo",
            PickPlaceholder = "Número do recibo",
            PickNotFound = "Não há recibo com este número nesta unidade.",
            NoReceipt = "Ainda não há recibos neste caixa — digite o número do recibo.",
            PendingReceipt = "O recibo ainda não está no servidor (sem conexão). Envie quando o caixa voltar a ficar online.",
            Loading = "Carregando recibos…",
            SendEmail = "Enviar",
            PhoneLabel = "Telefone (SMS)",
            SendSms = "Enviar SMS",
            SmsUnavailable = "O envio de recibos por SMS não está disponível aqui — use o e-mail ou o código QR.",
            SentTo = "Enviado para {to} ({n} de {max})",
            QrTitle = "Código QR",
            QrHint = "O cliente escaneia com a câmera do celular e abre o recibo.",
            QrShow = "Mostrar código QR",
            CopyLink = "Copiar link",
            LinkCopied = "Link copiado",
            RuCopyNote = "Esta é a cópia do recibo do vendedor, não a nota fiscal: o caixa só envia a nota fiscal por e-mail para o contato informado antes do pagamento.",
            Close = "Fechar",
            Setting = "Contato para o recibo no pagamento",
            SettingHint = "Um campo na janela de pagamento: e-mail ou telefone do cliente para o recibo (na Rússia, é incluído na nota fiscal).",
            ErrorInvalidEmail = "Verifique o endereço de e-mail.",
            ErrorInvalidPhone = "Verifique o número de telefone (com o código do país).",
            ErrorSendLimit = "Este recibo já atingiu o número máximo de envios.",
            ErrorSmsUnavailable = "O envio de recibos por SMS não está disponível aqui.",
            ErrorNoPublicLink = "A unidade ainda não tem endereço da vitrine online, por isso não há link para o recibo.",
            ErrorReceiptNotFound = "O recibo não foi encontrado.",
            ErrorForbidden = "Você não tem permissão para enviar recibos.",
            ErrorFailed = "Não foi possível enviar. Verifique a conexão e tente novamente."
        },
        ["ru"] = new ReceiptSendTexts
        {
            Command = "Отправить чек",
            CommandHint = "Копия чека покупателю на e-mail или SMS либо QR-код со ссылкой на чек.",
            ContactLabel = "Чек на e-mail или телефон",
            ContactPlaceholder = "name@mail.ru или +7 900…",
            ContactHintCopy = "После оплаты покупатель получит копию чека.",
            ContactHintOfd = "Касса передаст контакт в кассовый чек — электронный чек отправит оператор фискальных данных.",
            ContactInvalid = "Введите e-mail или номер телефона.",
            UseCustomer = "Телефон клиента {to}",
            Paperless = "Не печатать бумажный чек",
            PaperlessHint = "Только электронный: покупатель дал контакт до оплаты.",
            DeliveredOfd = "Кассовый чек будет отправлен на {to}",
            DeliveredCopy = "Копия чека отправлена на {to}",
            DeliveryFailed = "Копию чека отправить не удалось — отправьте ещё раз из «Отправить чек».",
            SendButton = "Отправить чек",
            QrButton = "QR-код",
            Title = "Отправить чек",
            ReceiptLine = "Чек №{num}",
            PickOther = "Другой чек",
            PickPlaceholder = "Номер чека",
            PickNotFound = "Чека с таким номером на этой точке нет.",
            NoReceipt = "На этой кассе ещё нет чека — введите номер чека.",
            PendingReceipt = "Чек ещё не на сервере (нет связи). Отправьте, когда касса снова будет онлайн.",
            Loading = "Загружаем чеки…",
            EmailPlaceholder = "name@mail.ru",
            SendEmail = "Отправить",
            PhoneLabel = "Телефон (SMS)",
            PhonePlaceholder = "+7 900 000-00-00",
            SendSms = "Отправить SMS",
            SmsUnavailable = "Отправка чека по SMS здесь недоступна — используйте e-mail или QR-код.",
            SentTo = "Отправлено на {to} ({n} из {max})",
            QrTitle = "QR-код",
            QrHint = "Покупатель наводит камеру телефона и открывает чек.",
            QrShow = "Показать QR-код",
            CopyLink = "Скопировать ссылку",
            LinkCopied = "Ссылка скопирована",
            RuCopyNote = "Это копия чека продавца, не кассовый чек: электронный кассовый чек касса отправляет только на контакт, введённый до оплаты.",
            Close = "Закрыть",
            Setting = "Контакт для чека при оплате",
            SettingHint = "Поле в окне оплаты: e-mail или телефон покупателя для чека (в России он уходит в кассовый чек).",
            ErrorInvalidEmail = "Проверьте адрес e-mail.",
            ErrorInvalidPhone = "Проверьте номер телефона (с кодом страны).",
            ErrorSendLimit = "Этот чек уже отправлен максимальное число раз.",
            ErrorSmsUnavailable = "Отправка чека по SMS здесь недоступна.",
            ErrorNoPublicLink = "У точки ещё нет адреса витрины — ссылки на чек нет.",
            ErrorReceiptNotFound = "Чек не найден.",
            ErrorForbidden = "У вас нет права отправлять чеки.",
            ErrorFailed = "Не удалось отправить. Проверьте связь и попробуйте ещё раз."
        }
    };

    /// <summary>
    /// Picks the record for a locale tag by its language part only, so regional variants share one
    /// record and an unknown, empty or null tag yields the English record rather than an error.
    /// </summary>
    public static ReceiptSendTexts ForLocale(string locale)
    {
        // Null becomes an empty string before Trim, so the chain does not throw on it; after
        // lower-casing, the tag is cut at the first '-' or '_'. For example " pt-BR " becomes
        // "pt", "RU_ru" becomes "ru", and "" splits into a single empty element, so index 0 always
        // exists and the key is "".
        var key = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        // A key not in the table, such as "" or "de", falls back to En; the returned instance is
        // the shared one from the table, not a copy.
        return ByLocale.TryGetValue(key, out var t) ? t : En;
    }

    /// <summary>
    /// Replaces every occurrence of "{name}" in s with value, matching the braces and name exactly
    /// and case-sensitively; a text without that placeholder comes back unchanged. One name is
    /// handled per call, so texts with several placeholders need chained calls. For example
    /// Fill("Receipt #{num}", "num", "42") gives "Receipt #42", while the name "Num" leaves the
    /// text as it is.
    /// </summary>
    public static string Fill(string s, string name, string value) => s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
