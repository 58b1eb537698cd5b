namespace Garvora.Core.Update;

/// <summary>
/// Канал обновлений: откуда касса узнаёт о новой версии и как её ставит.
/// </summary>
public interface IUpdateChannel
{
	/// <summary>Как канал подписан в журнале и в настройках.</summary>
	string Tag { get; }

	/// <summary>Проверяет ли канал обновления. <c>false</c> держит
	/// <see cref="UpdateController"/> без проверок.</summary>
	bool Checks { get; }

	/// <summary>Спросить о новой версии. Сеть или данные не прошли —
	/// <see cref="UpdateCheckResult.Unavailable"/>, а не «обновлений нет».</summary>
	Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct);

	/// <summary>Скачать найденное и поставить, сообщая долю готового. Отмена рвёт скачивание.</summary>
	Task<UpdateInstallResult> InstallAsync(UpdateFound found, IProgress<double> progress, CancellationToken ct);
}

/// <summary>
/// Канал без обновлений: проверка всегда отвечает «источник недоступен», а установка —
/// что её взяла на себя система.
/// </summary>
public sealed class NoUpdateChannel : IUpdateChannel
{
	public NoUpdateChannel(string tag) => Tag = tag;
	public string Tag { get; }
	/// <summary>
	/// With this value, the controller never checks, so nothing is found and InstallAsync is never
	/// reached.
	/// </summary>
	public bool Checks => false;
	/// <summary>
	/// Unavailable keeps any already found version rather than clearing it as "no update".
	/// </summary>
	public Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct) =>
		Task.FromResult(UpdateCheckResult.Unavailable);

	/// <summary>
	/// SystemHandled makes the controller drop the found version and hide the popup.
	/// </summary>
	public Task<UpdateInstallResult> InstallAsync(UpdateFound found, IProgress<double> progress, CancellationToken ct) =>
		Task.FromResult(new UpdateInstallResult(UpdateInstallOutcome.SystemHandled));
}
