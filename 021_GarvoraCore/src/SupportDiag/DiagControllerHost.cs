namespace Garvora.Core.SupportDiag;

/// <summary>Ввод контроллера диагностики: всё, что зависит от настроек и контекста.</summary>
public sealed record DiagControllerHost {

    /// <summary>Контракт Pos.</summary>
    public required IDiagApi Api { get; init; }

    /// <summary>Собственный ярлык контроллера (по умолчанию контракт <see cref="DiagContract.NativePosKind"/>).</summary>
    public string Kind { get; init; } = DiagContract.NativePosKind;

    /// <summary>Асинхронное получение базы Pos.</summary>
    public required Func<CancellationToken, Task<string>> ApiBase { get; init; }

    /// <summary>Занят ли контроллер. По умолчанию не занят.</summary>
    public Func<bool> Busy { get; init; } = () => false;

    /// <summary>Выполнен ли вход. По умолчанию — вошёл.</summary>
    public Func<bool> SignedIn { get; init; } = () => true;

    /// <summary>Сборка части блока по её входу.</summary>
    public required Func<string, string> BuildPart { get; init; }

    /// <summary>Провайдер моста Pos; <see langword="null"/> — если нет. По умолчанию нет.</summary>
    public Func<IDiagBridgeUploader?> Bridge { get; init; } = () => null;

    /// <summary>Имя устройства. По умолчанию — <see cref="Environment.MachineName"/>.</summary>
    public Func<string> DeviceName { get; init; } = () => Environment.MachineName;
}
