using System.Collections.Generic;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.StoreCredit;

/// <summary>
/// The Store Credit question as a command — a catalog TWIN of the
/// <c>PosReturnCommand</c> pattern: a PRE-COMMAND shown only while taking
/// with a location and the <see cref="Facts.On"/> fact set; its enabled state
/// follows <see cref="Facts.Enabled"/>.
/// </summary>
public static class PosReturnCreditCommand
{
	public const string Id = "returnCredit";

	public static class Facts
	{
		public const string On = "returnCredit.on";
		public const string Enabled = "returnCredit.enabled";
	}

	public static IReadOnlyList<PosCommandRule> Rules { get; } = [
		new PosCommandRule("returnCredit", static c =>
		{
			// The command is hidden (null) unless the On fact, taking and a location all hold.
			if (!c.Has(Facts.On) || !c.Taking || !c.HasLocation) return null;
			// The command is shown but disabled when the Enabled fact is absent.
			return new PosCommandState("returnCredit", c.Has(Facts.Enabled), 0);
		}),
	];
}
