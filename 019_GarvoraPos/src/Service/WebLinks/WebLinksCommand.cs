namespace Garvora.Pos.Service.WebLinks;

using Garvora.Pos.Catalog;

/// <summary>
/// Команда ссылок "webLinks": доступна при приёме и включённой функции.
/// </summary>
public static class WebLinksCommand
{
	/// <summary>Ключ команды.</summary>
	public const string Id = "webLinks";

	/// <summary>Факты конфигурации команды.</summary>
	public static class Facts
	{
		/// <summary>Функция ссылок включена.</summary>
		public const string On = "wl.on";
	}

	/// <summary>Редактировать каталог может администратор зала.</summary>
	public static bool CanEdit(PosCommandContext c) => c.CanHallAdmin;

	/// <summary>
	/// A null state hides the command. It shows only while c.Taking is true and the wl.on fact is
	/// present.
	/// </summary>
	public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
	{
		new PosCommandRule(Id, c => c.Taking && c.Has(Facts.On)
			? new PosCommandState(Id, true, 0)
			: null),
	};
}
