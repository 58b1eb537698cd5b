using System;
using System.Collections.Generic;


namespace Garvora.Pos.Taking
{
    #region PosKitchenMsgTexts

    /// <summary>Локализуемые тексты отдельного экрана «сообщение на кухню».</summary>
    public sealed record PosKitchenMsgTexts
    {
        // Язык по умолчанию — английский.
        private static readonly PosKitchenMsgTexts En = new();

        // Выбор языка — это один Dictionary по коду языка; нового языка — одна строка в нём,
        // каркас не трогается. Язык, под который записанного набора нет, падает на английский.
        private static readonly Dictionary<string, PosKitchenMsgTexts> ByLocale = new(StringComparer.Ordinal)
        {
            ["en"] = En,
            ["ru"] = new()
            {
                Command        = "Сообщение на кухню",
                CommandNoOrder = "Сначала отправьте заказ на кухню",
                Title          = "Сообщение на кухню",
                OrderN         = "Заказ #{n}",
                TextPlaceholder = "Например: стол 5 торопится",
                TextCounter    = "{n}/{max}",
                Templates      = "Быстрые сообщения",
                Send           = "Отправить",
                Sent           = "Отправлено на кухню",
                SendError      = "Сообщение не отправлено. Проверьте связь и попробуйте ещё раз.",
                History        = "Сообщения по заказу",
                HistoryEmpty   = "Сообщений пока нет",
                Unread         = "Ещё не прочитано",
                Read           = "Прочитано в {t}",
                ReadBy         = "{who} прочитал(а) в {t}",
                Close          = "Закрыть",
                DefaultTemplates = ["Гости торопятся", "Ускорить горячее", "Подавать следующий курс",
                    "Аллергия — уточните у официанта", "Пока придержать заказ", "Гости сели — можно готовить"
                ],
            },
            ["es"] = new()
            {
                Command        = "Mensaje a cocina",
                CommandNoOrder = "Primero envía el pedido a cocina",
                Title          = "Mensaje a la cocina",
                OrderN         = "Pedido #{n}",
                TextPlaceholder = "Por ejemplo: la mesa 5 tiene prisa",
                TextCounter    = "{n}/{max}",
                Templates      = "Mensajes rápidos",
                Send           = "Enviar",
                Sent           = "Enviado a cocina",
                SendError      = "No se envió el mensaje. Revisa la conexión e inténtalo de nuevo.",
                History        = "Mensajes de este pedido",
                HistoryEmpty   = "Aún no hay mensajes",
                Unread         = "Aún sin leer",
                Read           = "Leído a las {t}",
                ReadBy         = "{who} lo leyó a las {t}",
                Close          = "Cerrar",
                DefaultTemplates = ["Los clientes tienen prisa", "Agiliza los platos calientes", "Sirve el siguiente tiempo",
                    "Alergia — consulta con el mesero", "Mantén el pedido en espera por ahora",
                    "Los clientes ya están sentados — empieza a cocinar"
                ],
            },
            ["pt"] = new()
            {
                Command        = "Mensagem para a cozinha",
                CommandNoOrder = "Envie o pedido para a cozinha primeiro",
                Title          = "Mensagem para a cozinha",
                OrderN         = "Pedido #{n}",
                TextPlaceholder = "Por exemplo: a mesa 5 está com pressa",
                TextCounter    = "{n}/{max}",
                Templates      = "Mensagens rápidas",
                Send           = "Enviar",
                Sent           = "Enviado para a cozinha",
                SendError      = "A mensagem não foi enviada. Verifique a conexão e tente novamente.",
                History        = "Mensagens deste pedido",
                HistoryEmpty   = "Ainda não há mensagens",
                Unread         = "Ainda não lida",
                Read           = "Lida às {t}",
                ReadBy         = "{who} leu às {t}",
                Close          = "Fechar",
                DefaultTemplates = ["Os clientes estão com pressa", "Agilize os pratos quentes", "Sirva a próxima etapa da refeição",
                    "Alergia — confirme com o garçom", "Mantenha o pedido em espera por enquanto",
                    "Os clientes já estão sentados — comece a preparar"
                ],
            },
        };

        /// <summary>Набор текстов под код языка; незнакомый код и пустой — английский.</summary>
        public static PosKitchenMsgTexts ForLocale(string? locale)
        {
            // The catalog keys are compared ordinally, so case and spacing would otherwise cause
            // misses. Trimming and lowering here let " RU" and "Pt" find "ru" and "pt". The
            // invariant culture keeps the lowering identical on every till, whatever culture the
            // machine runs under. A null code becomes an empty key, which matches nothing in the
            // catalog. It then also fails the primary-language lookup below and ends on English,
            // so callers never get null back.
            var key = (locale ?? "").Trim().ToLowerInvariant();
            // The full normalized code is tried before it is cut down. A regional entry such as
            // "pt-br", if added as its own key, would therefore win over the plain language entry.
            // Today every key is a bare language code, so this lookup only hits when the caller
            // passes one.
            if (ByLocale.TryGetValue(key, out var exact)) return exact;
            // Любой вариант того же языка попадает в основной («en-AU» → «en»); язык мимо
            // каталога получает английский.
            var primary = key.Split('-', '_')[0];
            // Both '-' and '_' count as separators, so "pt_BR" maps to "pt" and "es-419" maps to
            // "es". A language missing from the catalog, such as "de-DE", falls through to
            // English. Split always yields at least one element, so taking the first one cannot
            // throw. A code that starts with a separator, such as "-ru", yields an empty first
            // part and also falls back to English. The sets returned are the shared static
            // instances, not copies. Their string properties are init-only, so no caller can
            // change them for the others.
            return ByLocale.TryGetValue(primary, out var fallback) ? fallback : En;
        }
    

        /// <summary>Пункт «Сообщение на кухню» в меню позиции.</summary>
        public string Command         { get; init; } = "Message to kitchen";

        /// <summary>Подсказка пункта, пока заказ ещё не послан на кухню — отправлять пока не на что.</summary>
        public string CommandNoOrder  { get; init; } = "Send the order to the kitchen first";

        /// <summary>Заголовок экрана сообщения.</summary>
        public string Title           { get; init; } = "Message to the kitchen";

        /// <summary>Строка под заголовком, называющая заказ; «{n}» — его номер.</summary>
        public string OrderN          { get; init; } = "Order #{n}";

        /// <summary>Подсказка в пустом поле текста.</summary>
        public string TextPlaceholder { get; init; } = "For example: table 5 is in a hurry";

        /// <summary>Счётчик длины под полем; «{n}» — написано знаков, «{max}» — больше нельзя.</summary>
        public string TextCounter     { get; init; } = "{n}/{max}";

        /// <summary>Подпись полосы шаблонов.</summary>
        public string Templates       { get; init; } = "Quick messages";

        /// <summary>Кнопка отправки.</summary>
        public string Send            { get; init; } = "Send";

        /// <summary>Подтверждает, что сообщение ушло.</summary>
        public string Sent            { get; init; } = "Sent to the kitchen";

        /// <summary>Сообщение не доставлено.</summary>
        public string SendError       { get; init; } = "The message was not sent. Check the connection and try again.";

        /// <summary>Подпись блока истории сообщений по заказу.</summary>
        public string History         { get; init; } = "Messages for this order";

        /// <summary>В истории по этому заказу ни одного сообщения.</summary>
        public string HistoryEmpty    { get; init; } = "No messages yet";

        /// <summary>Статус отправленного, но ещё не прочитанного.</summary>
        public string Unread          { get; init; } = "Not read yet";

        /// <summary>Статус прочитанного; «{t}» — момент.</summary>
        public string Read            { get; init; } = "Read at {t}";

        /// <summary>Статус прочитанного с указанием, кем; «{who}», «{t}».</summary>
        public string ReadBy          { get; init; } = "{who} read it at {t}";

        /// <summary>Закрытие экрана.</summary>
        public string Close           { get; init; } = "Close";

        /// <summary>Готовые сообщения по умолчанию.</summary>
        public IReadOnlyList<string> DefaultTemplates { get; init; } =
        [
            "Guests are in a hurry", "Speed up the hot dishes", "Serve the next course",
            "Allergy — check with the waiter", "Hold the order for now",
            "Guests are seated — start cooking"
        ];
    }

    #endregion
}
