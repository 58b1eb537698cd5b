using System.Collections.Generic;
using Garvora.Sync;

namespace Garvora.Tsd.Egais
{
    /// <summary>
    /// Черновик карточки сопряжения. Хранит адрес, порт и ПИН-код сервера, отпечаток его
    /// сертификата, найденные разведкой устройства, а также ход поиска и сопряжения и их итог.
    /// </summary>
    public sealed record PairDraft
    {
        /// <summary>Адрес сервера.</summary>
        public string Host { get; init; } = "";

        /// <summary>Порт сервера.</summary>
        public int Port { get; init; } = 9_101;

        /// <summary>ПИН-код сопряжения.</summary>
        public string Pin { get; init; } = "";

        /// <summary>Отпечаток сертификата сервера; <c>null</c>, пока он не получен.</summary>
        public string? Fingerprint { get; init; }

        /// <summary>Отпечаток подтверждён пользователем.</summary>
        public bool FingerprintConfirmed { get; init; }

        /// <summary>Устройства, найденные разведкой.</summary>
        public IReadOnlyList<EgaisDiscovery.Candidate> Candidates { get; init; } = [];

        /// <summary>Разведка идёт сейчас.</summary>
        public bool Searching { get; init; }

        /// <summary>Разведка уже выполнялась.</summary>
        public bool Searched { get; init; }

        /// <summary>Сопряжение идёт сейчас.</summary>
        public bool Pairing { get; init; }

        /// <summary>Ошибка последней попытки сопряжения.</summary>
        public PairError? Error { get; init; }

        /// <summary>Подробности ошибки последней попытки.</summary>
        public string ErrorDetail { get; init; } = "";

        /// <summary>Хватает ли данных для сопряжения: адрес и ПИН-код заданы, отпечаток
        /// получен и подтверждён, а сопряжение сейчас не идёт.</summary>
        public bool CanPair => Host.Length > 0 && Pin.Length > 0 && !Pairing &&
                               Fingerprint is not null &&
                               FingerprintConfirmed;
    }

    /// <summary>
    /// Исход отправки документа в ЕГАИС.
    /// </summary>
    public abstract record SendOutcome
    {
        /// <summary>
        /// Переводит итог вызова в исход отправки: успех — <see cref="Sent"/>, неопределённый
        /// итог — <see cref="Uncertain"/>, прочее — <see cref="Failed"/> (с пустой фразой, если
        /// описания отказа нет).
        /// </summary>
        public static SendOutcome Of(EgaisCall call) =>
            call switch
            {
                EgaisOk<EgaisDocResult> ok                        => new Sent(ok.Value),
                EgaisCall.Uncertain u                              => new Uncertain(u.Message),
                _                                                   =>
                    new Failed(EgaisProblem.Of(call) ?? new EgaisProblem(EgaisProblemKind.Failed, ""))
            };

        /// <summary>
        /// Документ принят; <c>Result</c> — разобранный ответ сервера.
        /// </summary>
        public sealed record Sent(EgaisDocResult Result) : SendOutcome;

        /// <summary>
        /// Итог отправки не определён; <c>Detail</c> — сообщение об этом.
        /// </summary>
        public sealed record Uncertain(string Detail) : SendOutcome;

        /// <summary>
        /// Отправка не удалась; <c>Problem</c> — описание отказа.
        /// </summary>
        public sealed record Failed(EgaisProblem Problem) : SendOutcome;
    }
}
