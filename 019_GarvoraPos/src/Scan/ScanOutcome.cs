namespace Garvora.Pos.Scan
{
	/// <summary>
	/// Closed set of results for one scan; callers switch over the nested records, and no other
	/// type can derive because the only constructor is private.
	/// </summary>
	public abstract record ScanOutcome
	{
		/// <summary>
		/// Private so only the nested records below can extend ScanOutcome, keeping the set of
		/// outcomes fixed.
		/// </summary>
		private ScanOutcome()
		{
		}

		public sealed record AddOrMergeLine(ScanProduct Product, ScannedCatalogRef Ref) : ScanOutcome
		{
			// The default Ref is built PER Product, needs the product instance — a ctor, not init.
			public AddOrMergeLine(ScanProduct product) : this(product, BarcodeIndex.CatalogRefOf(product))
			{
			}
		}

		/// <summary>
		/// QuantityKg is in kilograms.
		/// </summary>
		public sealed record AddWeighedLine(ScanProduct Product, double QuantityKg) : ScanOutcome;

		public sealed record AddMarkedLine(ScanProduct Product, string MarkingCode, RuMarkingCode Parsed, ScannedCatalogRef Ref) : ScanOutcome
		{
			// The default Ref is built PER Product, needs the product instance — a ctor, not init.
			public AddMarkedLine(ScanProduct product, string markingCode, RuMarkingCode parsed) : this(product, markingCode, parsed, BarcodeIndex.CatalogRefOf(product))
			{
			}
		}

		/// <summary>
		/// Marked product scanned without its marking code; the code must be asked for before a
		/// line is added.
		/// </summary>
		public sealed record MarkingRequired(ScanProduct Product) : ScanOutcome;

		/// <summary>An EGAIS-recorded bottle: the line is added and its excise stamp is asked for.</summary>
		public sealed record AddEgaisLine(ScanProduct Product, ScannedCatalogRef Ref) : ScanOutcome;

		/// <summary>An excise stamp (ФСМ) scanned on its own; it belongs to a bottle already on the ticket.</summary>
		public sealed record EgaisMarkScanned(string Mark) : ScanOutcome;

		public sealed record NotFound(string Code) : ScanOutcome;

		public sealed record InvalidBarcode(string Code, InvalidReason Reason) : ScanOutcome;

		public sealed record Refused(ScanProduct Product, RefuseReason Reason) : ScanOutcome;

		public sealed record Ignored : ScanOutcome;
	}
}
