using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Garvora.Orders.Hall;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Scan;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
	public Func<string, EgaisLocationSettings>? EgaisSettingsOf { get; set; }

	/// <summary>Страна точки ведёт российский учёт алкоголя (ЕГАИС в чеке).</summary>
	internal static bool RuEgaisInReceipt(string? country) => RuSaleGate.IsRuMarkingCountry(country);

	/// <summary>
	/// {name} is replaced ordinally only when a name is given; otherwise the text keeps its
	/// placeholder.
	/// </summary>
	private string EgaisText(string key, string en, string? name = null)
		=> name != null ? Texts.Text[key, en].Replace("{name}", name, StringComparison.Ordinal) : Texts.Text[key, en];

	/// <summary>Шаблон плашки тапа по алкоголю: вне российского учёта продажа отклоняется,
	/// иначе — просьба отсканировать штрихкод бутылки и её акцизную марку.</summary>
	internal string EgaisTapTemplate(string country) => !RuEgaisInReceipt(country)
		? Texts.EgaisSaleRefused
		: Texts.Text["PosEgaisScanBottle", "{name} — scan the bottle barcode, then its excise stamp (PDF417)"];

	/// <summary>Плашка «нет связи — продажа невозможна»: продажа алкоголя фиксируется в ЕГАИС только онлайн.</summary>
	internal string EgaisOfflineTemplate => Texts.Text["PosEgaisOffline",
		"{name}: alcohol sales are recorded in EGAIS online only — no connection, the sale is not possible"];

	// ---------------------- Prepacked EGAIS on the ticket ----------------------

	/// <summary>Акцизная марка, привязанная к линии; null — марки нет.</summary>
	internal string? LineFsmOf(string lineId) => lineId != null && _lineFsm.TryGetValue(lineId, out var m) ? m : null;

	/// <summary>Линия отмечена как бутылка ЕГАИС либо к ней уже привязана марка.</summary>
	internal bool IsEgaisBottleLine(string lineId) => _egaisLines.ContainsKey(lineId) || _lineFsm.ContainsKey(lineId);

	/// <summary>Отмечает линию как бутылку ЕГАИС.</summary>
	internal void NoteEgaisLine(string lineId) => _egaisLines[lineId] = 0;

	/// <summary>Снимает с линии отметку бутылки и привязанную марку.</summary>
	internal void ForgetEgaisLine(string lineId)
	{
		// Both entries go, so IsEgaisBottleLine turns false for the line.
		_egaisLines.TryRemove(lineId, out _);
		_lineFsm.TryRemove(lineId, out _);
	}

	/// <summary>Марка уже стоит на живой линии тикета — привязанная или как код маркировки.</summary>
	internal bool EgaisMarkInTicket(string mark)
	{
		var t = T;
		// Sent and unsent lines are both searched. Dead lines are skipped, so a stamp from a
		// removed line can be scanned again.
		return t.SentLines.Concat(t.Lines).Where(l => !IsDeadLine(l)).Any(l =>
			string.Equals(LineFsmOf(l.LineId), mark, StringComparison.Ordinal)
			|| string.Equals(l.MarkingCode, mark, StringComparison.Ordinal));
	}

	// ---------------------- Скан акцизной марки ЕГАИС ----------------------
	// Марка привязывается к первой живой поштучной линии без марки, которой нужна акцизная марка.
	// Дубликат марки и отсутствие подходящей линии — отказ с сообщением.
	internal ScanFeedback? AttachEgaisMark(string mark, RuSaleIndex ru)
	{
		// A duplicate is either a stamp bound through the map or one stored as a line's marking
		// code.
		if (EgaisMarkInTicket(mark))
			return new ScanFeedback(EgaisText("PosEgaisMarkDuplicate", "This excise stamp is already on another line"), ScanTone.Error, false);
		var t = T;
		// Unsent lines are tried before sent ones. Only single-unit, non-weighed, non-companion
		// lines without a stamp whose card requires an excise stamp qualify.
		var target = t.Lines.Concat(t.SentLines).FirstOrDefault(l => !IsDeadLine(l) && !l.IsCompanion
			&& !l.SoldByWeight && l.Quantity == 1 && LineFsmOf(l.LineId) == null
			&& EgaisSale.RequiredMarkKind(ru.EgaisCardOf(l.ItemId, l.VariantId)) == AlcoholMarkKind.Excise);
		if (target == null)
			return new ScanFeedback(EgaisText("PosEgaisMarkNoTarget", "Add the bottle to the ticket first, then scan its excise stamp"), ScanTone.Error, false);
		_lineFsm[target.LineId] = mark;
		// The line is also noted as a bottle, so it stays one until ForgetEgaisLine.
		_egaisLines[target.LineId] = 0;
		return new ScanFeedback(EgaisText("PosEgaisMarkAttached", "Excise stamp attached: {name}", target.Name), ScanTone.Ok, false);
	}

	// ---------------------- Объём порции ----------------------
	// Объём варианта (мл) и признак группы объёмов читаются из дополнительных полей меню.

	private static double VolumeOf(CdnVariant v)
		=> v.UnknownFields?.TryGetValue("volumeMl", out var m) == true && m.ValueKind == JsonValueKind.Number
			&& m.TryGetDouble(out var x) && double.IsFinite(x) && x > 0
		? x : 0;

	/// <summary>
	/// Only a JSON true counts; false, a string or a missing field give false.
	/// </summary>
	private static bool IsVolumeGroup(CdnVariantGroup g)
		=> g.UnknownFields?.TryGetValue("volumeGroup", out var f) == true && f.ValueKind == JsonValueKind.True;
}
