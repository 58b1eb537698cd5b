using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.AdScreen;

/// <summary>
/// 광고 화면(<c>adScreen</c>) 전용 명령 규칙. 접수 중이고 광고가 켜져 있으며 금지되지 않았을 때만
/// 명령을 내놓고, 온라인 여부를 함께 담는다.
/// </summary>
public static class AdScreenCommand
{
	public const string Id = "adScreen";
	/// <summary>
	/// Forbidden overrides On. Online is carried, not required, so the command is offered offline
	/// too.
	/// </summary>
	public static IReadOnlyList<PosCommandRule> Rules { get; } = [
		new(Id, ctx => ctx.Taking && ctx.Has(Facts.On) && !ctx.Has(Facts.Forbidden)
			? new(Id, ctx.Online) : null),
	];

	public static class Facts
	{
		/// <summary>광고 화면이 켜져 있다.</summary>
		public const string On = "ad.on";

		/// <summary>광고 화면이 금지돼 있다.</summary>
		public const string Forbidden = "ad.forbidden";
	}
}
