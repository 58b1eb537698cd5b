using System.Globalization;
using Garvora.Print;
using Garvora.Print.Driver;
using Garvora.Print.Queue;
using Garvora.Print.Transport;

namespace Garvora.Tsd.Print;

/// <summary>Вся решающая логика панели печати — без MAUI: доступность, выбор
/// отправителя, надписи очереди и состояний, и — главное — неизменяемое
/// добавление/удаление/выбор принтера в <see cref="PrintSetup"/>, которым живёт
/// и программа печати POS (та же модель, тот же <c>print-profiles.json</c>).
/// Страница (<see cref="Shell.PrintPanelPageLogic"/>) только применяет готовые
/// ответы к интерфейсу.</summary>
public static class PrintPanelLogic
{
    /// <summary>Штрихкод образца для проверки печати — EAN‑13.</summary>
    public const string SampleEan = "9520000000011";

    /// <summary>Порт телефонного моста LAN по умолчанию.</summary>
    public const int BridgeLanPort = 9101;

    /// <summary>Допустимые рулоны (мм × мм), как в форме образца Garvora.POS.</summary>
    public static IReadOnlyList<string> RollPresets { get; } = ["58x40", "50x30", "40x30", "40x60", "30x20"];

    /// <summary>Куда уходит печать теперь: телефон или ПК, разрешена ли печать с
    /// устройства и цель из настроек склада.
    /// <c>allowDevicePrint</c> — запрет склада всегда побеждает выбор самого ТСД.</summary>
    public static (PrintDestination Dest, bool Allowed, string? Target) Destination(
        TsdSettings? settings, PrintDestination? mine)
    {
        // A missing settings object or a missing key both count as allowed, so device printing is
        // blocked only by an explicit false from the warehouse.
        var allowed = settings?.Bool("print.allowDevicePrint", true) ?? true;
        var target = settings?.String("print.target", "pc-queue");
        return (PrintDestinationWire.Effective(mine, target, allowed), allowed, target);
    }

    /// <summary>Цель задания: при печати с устройства — выбранный профиль
    /// (<c>null</c> — записанных нет, печатать некуда), иначе очередь ПК.</summary>
    public static PrintTarget? Target(PrintDestination dest, PrintSetup setup)
    {
        // Any destination other than Device, including the PC queue, goes to the shared PC target
        // and never looks at the selected profile.
        if (dest != PrintDestination.Device) return PrintTarget.Pc.Instance;
        var p = setup.Selected;
        // A null target means the device was chosen but no profile is selected, and callers treat
        // this as nothing to print to.
        return p is null ? null : new PrintTarget.Device(p.Id);
    }

    /// <summary>Опции печати для цели: свои у цели или общие из настройки.</summary>
    public static PrinterOptionsFor Options(PrintRuntime rt, PrintTarget? target) =>
        new(target is null ? null : rt.OptionsFor(target), rt.Setup.State);

    /// <summary>Подпись по коду причины, по которой печать не состоялась;
    /// неизвестный код показывается как есть.</summary>
    public static PrintText Reason(string code) => code switch
    {
        "no-printer" => PrintText.Of("ReasonNoPrinter"),
        "not-paired" => PrintText.Of("ReasonNotPaired"),
        "pc-no-printer" => PrintText.Of("ReasonPcNoPrinter"),
        "cert-changed" => new PrintText("lanPair", "CertChangedTitle"),
        "transport-unsupported" => PrintText.Of("TransportUnsupported"),
        "interrupted" => PrintText.Of("UncertainHint"),
        _ => PrintText.Literal(code),
    };

    /// <summary>Ключ подписи состояния задания печати.</summary>
    public static string StatusKey(JobStatus s) => s switch
    {
        JobStatus.Queued => "StatusQueued",
        JobStatus.Sending => "StatusSending",
        JobStatus.Done => "StatusDone",
        JobStatus.QueuedOnPc => "StatusPcQueued",
        JobStatus.Failed => "StatusFailed",
        _ => "StatusUncertain",
    };

    /// <summary>Тон подписи/цвета: DONE_PC — успех, UNCERTAIN — предупреждение,
    /// без красного.</summary>
    public static JobTone Tone(JobStatus s) => s switch
    {
        JobStatus.Queued or JobStatus.Sending => JobTone.Info,
        JobStatus.Done or JobStatus.QueuedOnPc => JobTone.Success,
        JobStatus.Failed => JobTone.Danger,
        _ => JobTone.Warning,
    };

    /// <summary>Можно ли повторить задание вручную: FAILED и UNCERTAIN.</summary>
    public static bool CanRetry(JobStatus s) => s is JobStatus.Failed or JobStatus.Uncertain;

    /// <summary>Нормализованный профиль для записи на POS и ТСД (print-profiles.json):
    /// id = transport:address; язык угадывается по названию.</summary>
    public static PrinterProfile Profile(FoundPrinter f) => new(
        $"{TransportKindWire.Wire(f.Kind)}:{f.Address}",
        f.Name,
        f.Kind,
        f.Address,
        new PrinterOptions { Language = PrinterProfile.GuessLanguage(f.Name) });

    /// <summary>Неизменяемое добавление принтера на панели: профиль по id
    /// (повторный — заменяет), сразу выбирается, Destination без значения —
    /// печать с ТСД.</summary>
    public static PrintSetup Add(PrintSetup s, FoundPrinter f)
    {
        // The id is transport:address, so scanning the same printer again replaces its profile and
        // never adds a duplicate.
        var p = Profile(f);
        // The Where filter keeps the old order and appends the new profile last, so a replaced
        // printer moves to the end of the list.
        return s with
        {
            Printers = [.. s.Printers.Where(x => x.Id != p.Id), p],
            SelectedId = p.Id,
            Destination = s.Destination ?? PrintDestination.Device,
        };
    }

    /// <summary>Неизменяемое удаление профиля; выбранный принтер пустеет.</summary>
    public static PrintSetup Remove(PrintSetup s, string id) => s with
    {
        Printers = s.Printers.Where(x => x.Id != id).ToList(),
        SelectedId = null,
    };

    /// <summary>Сетевой принтер по адресу и порту: порт вне 1–65535 или
    /// нечисловой → <b>9100</b> (RAW-печать).</summary>
    public static FoundPrinter NetworkPrinter(string host, string port)
    {
        // The host is trimmed once, and that same value is used both as the display name and
        // inside the address.
        var h = host.Trim();
        // The port must be an invariant-culture integer from 1 to 65535. For example, "0", "70000"
        // or "abc" all fall back to 9100.
        var p = int.TryParse(port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is > 0 and < 65536
            ? n : 9100;

        return new FoundPrinter(h, TransportKind.Tcp, $"{h}:{p}");
    }

    /// <summary>Разбор "host" или "host:port"; порт отсутствует или некорректен →
    /// <paramref name="defaultPort"/>.</summary>
    public static (string Host, int Port) HostPort(string s, int defaultPort = BridgeLanPort)
    {
        // LastIndexOf means "a:b:9101" splits into host "a:b" and port 9101. The parsed port is
        // not range-checked, and "host:" keeps the whole text as the host.
        var t = s.Trim();
        var i = t.LastIndexOf(':');
        if (i >= 0 && int.TryParse(t[(i + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var p))
            return (t[..i], p);
        return (t, defaultPort);
    }

    /// <summary>Текст подписи проверки без подстановки {fp} и без хвостовых
    /// пробелов и двоеточий.</summary>
    public static string CheckBodyWithoutCode(string text) =>
        text.Replace("{fp}", "", StringComparison.Ordinal).TrimEnd(' ', ':', '：', '՝');

    /// <summary>Секунд до автоповтора ожидающего задания, <c>null</c> — не ждёт
    /// (другое состояние или срок наступил). Текущее время передаётся аргументом.</summary>
    public static long? RetryInSeconds(PrintJob j, long nowMs) =>
        j.Status == JobStatus.Queued && j.NextAttemptAt > nowMs
            ? (j.NextAttemptAt - nowMs) / 1000 + 1 : null;

    /// <summary>Копий — целое от 1 до 99 (как Garvora.POS).</summary>
    public static int Copies(int n) => Math.Clamp(n, 1, 99);
}

/// <summary>Опции принтера для печати: свои у цели, иначе у выбранного профиля,
/// иначе общие язык и DPI ПК.</summary>
public sealed record PrinterOptionsFor(PrinterOptions? ForTarget, PrintSetup Setup)
{
    /// <summary>Опции печати на выбор/цель: своя у принтера или общие от PC.</summary>
    public PrinterOptions Value => ForTarget
        ?? Setup.Selected?.Options
        ?? new PrinterOptions { Language = Setup.PcLanguage, Dpi = Setup.PcDpi };
}
