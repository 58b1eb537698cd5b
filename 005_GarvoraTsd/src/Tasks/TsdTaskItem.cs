using System.Text.Json.Nodes;

namespace Garvora.Tsd.Tasks;

/// <summary>Строка задачи ТСД = один документ сервера. Сервер канонический: список и статус только отображаются; действия — команды на сервер.</summary>
public sealed record TsdTaskItem(
	string Id,
	string WarehouseId,
	TsdTaskKind Kind,
	string Title,
	string? Note,
	TsdTaskStatus Status,
	string Priority = "normal",
	long? DueAtMs = null,
	string? TakenBySub = null,
	string? SessionId = null,
	int ItemsCount = 0,
	bool ForMe = false,
	long CreatedAtMs = 0,
	long Rev = 0,
	string RawJson = "{}")
{
	/// <summary>Взял именно этот пользователь (ТЗ п.15.2 — выполнять назначенные задачи).</summary>
	public bool TakenBy(string sub) => TakenBySub == sub;

	/// <summary>Просрочена: дедлайн прошёл, задача не закрыта (ТЗ п.15.1 — повышение видимости просроченных).</summary>
	public bool Overdue(long nowMs) => DueAtMs is { } d && !Status.IsClosed() && nowMs > d;

	/// <summary>Разобранное тело: контракт TSD-сервера — canonical <c>TsdTaskDocument</c>; WMS-контракт меняет только разбор.</summary>
	public JsonObject Raw => TsdJson.ParseObject(RawJson) ?? new JsonObject();

	/// <summary><c>TsdTask</c>-запись ТСД-сервера; без id, известного kind или status → null.</summary>
	public static TsdTaskItem? Parse(JsonObject? o)
	{
		// A null object or a record without an id is dropped, not given an empty id.
		var id = o is null ? null : TsdJson.Str(o, "id");
		if (id is null) return null;
		// Unknown kind or status codes drop the whole record, so ParseList silently skips records
		// with codes this client does not know.
		if (TsdTaskWire.KindFromWire(TsdJson.Str(o!, "kind")) is not { } kind) return null;
		if (TsdTaskWire.StatusFromWire(TsdJson.Str(o!, "status")) is not { } status) return null;
		// Title falls back to the id so the row is never blank. A missing due date stays null,
		// while a missing createdAt or rev becomes 0.
		return new TsdTaskItem(
			Id: id,
			WarehouseId: TsdJson.Str(o!, "warehouseId") ?? "",
			Kind: kind,
			Title: TsdJson.Str(o!, "title") ?? id,
			Note: TsdJson.Str(o!, "note"),
			Status: status,
			Priority: TsdJson.Str(o!, "priority") ?? "normal",
			DueAtMs: TsdTaskWire.ParseIso(TsdJson.Str(o!, "dueAt")),
			TakenBySub: TsdJson.Str(TsdJson.Obj(o!, "takenBy"), "sub"),
			SessionId: TsdJson.Str(o!, "sessionId"),
			ItemsCount: TsdJson.Arr(o!, "items")?.Count ?? 0,
			ForMe: TsdJson.Bool(o!, "forMe") == true,
			CreatedAtMs: TsdTaskWire.ParseIso(TsdJson.Str(o!, "createdAt")) ?? 0,
			Rev: TsdJson.Long(o!, "rev") ?? 0,
			RawJson: o!.ToJsonString());
	}

	/// <summary>Ответ /task-list: массив <c>tasks</c>; записи, не разобранные как задача, пропускаются.</summary>
	public static IReadOnlyList<TsdTaskItem> ParseList(JsonObject o) =>
		TsdJson.Arr(o, "tasks")?.Select(n => Parse(n as JsonObject)).OfType<TsdTaskItem>().ToList() ?? [];
}
