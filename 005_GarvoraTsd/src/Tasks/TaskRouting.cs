using System.Text.Json.Nodes;
using static Garvora.Tsd.TsdJson;

namespace Garvora.Tsd.Tasks;

/// <summary>Над чем работает устройство ради задачи (маршрут к устройству).</summary>
public sealed record TaskRoute(
    /// <summary>Тип сессии/операции — выбор устройства.</summary>
    TsdOperationKind? Operation,
    /// <summary>Взять задачу ВМЕСТЕ с сессией (своя сессия по kind). false = присоединиться к готовой.</summary>
    bool TakeWithSession,
    /// <summary>Готовая сессия назначения (пересчёт → его stocktake).</summary>
    string? JoinSessionId = null);

/// <summary>
/// Какое UI/сессия открывается по задаче. Обобщение: Picking→отгрузка, Putaway→приём, Stocktake→инвент.;
/// Recount→пересчёт с назначением; Writeoff/Transfer — документы; Receipt — приход.
/// </summary>
public static class TaskRouting
{
	// спека: Receipt, Recount, Stocktake, Picking, Putaway, Transfer, Writeoff
	public static TaskRoute Route(TsdTaskItem t) => t.Kind switch
	{
		TsdTaskKind.Receipt   => new(TsdOperationKind.Receipt, true),
		TsdTaskKind.Stocktake => new(TsdOperationKind.Stocktake, true),
		// Recount: сессия-цель из note (TSDS:<sid>) — присоединение к ней; без метки — своя сессия инвентаризации.
		TsdTaskKind.Recount   => RecountSession(t.Note) is { } sid
			? new TaskRoute(TsdOperationKind.Stocktake, false, sid)
			: new TaskRoute(TsdOperationKind.Stocktake, true),
		TsdTaskKind.Putaway   => new(TsdOperationKind.Putaway, true),
		TsdTaskKind.Writeoff  => new(TsdOperationKind.Writeoff, true),
		TsdTaskKind.Transfer  => new(TsdOperationKind.TransferOut, false),
		_                     => new(TsdOperationKind.Picking, false),       // Picking
	};

	/// <summary>Тип складской сессии операции для типа задачи.</summary>
	public static TsdOperationKind OperationOf(TsdTaskKind kind) => kind switch
	{
		TsdTaskKind.Receipt => TsdOperationKind.Receipt,
		TsdTaskKind.Recount or TsdTaskKind.Stocktake => TsdOperationKind.Stocktake,
		TsdTaskKind.Putaway => TsdOperationKind.Putaway,
		TsdTaskKind.Writeoff => TsdOperationKind.Writeoff,
		TsdTaskKind.Transfer => TsdOperationKind.TransferOut,
		_ => TsdOperationKind.Picking, // Picking
	};

	/// <summary>Пересчёт: сессия-цель в note <c>ПЕРЕСЧЁТ TSDS:&lt;sid&gt;</c> (первое вхождение TSDS:&lt;sid&gt;; записи пересчёту выдаются только в неё).</summary>
	public static string? RecountSession(string? note)
	{
		// A missing note means a recount has no target session, so Route falls back to its own
		// stocktake session.
		if (note is null) return null;
		// Only the first marker counts; a later TSDS: in the same note is ignored. The search is
		// ordinal, so a lowercase "tsds:" is not found.
		var i = note.IndexOf("TSDS:", StringComparison.Ordinal);
		if (i < 0) return null;
		// The id ends at the first character other than a letter, a digit, '-' or '_'. For
		// example, "ПЕРЕСЧЁТ TSDS:ab-12 ок" yields "ab-12".
		var id = new string(note[(i + "TSDS:".Length)..].TakeWhile(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
		// A bare "TSDS:" with nothing valid after it counts as no marker.
		return id.Length > 0 ? id : null;
	}

	/// <summary>Сессия процесса обработки задачи (строки-«следы» пишутся только в неё). Сначала sessionId задачи. Нет его: новая задача → null, иначе route.JoinSessionId (recount: сессия-цель по note TSDS:...).</summary>
	public static string? WorkSession(TsdTaskItem t) => t.SessionId ?? (t.Status == TsdTaskStatus.New ? null : Route(t).JoinSessionId);

	/// <summary>Какое действие уместно для задачи пользователя mySub. canAssign — право переназначения.</summary>
	/// <remarks>
	/// <para>Новая задача, назначенная мне, — «Взять». Взятая/в работе: «Открыть» — только своя; «Готово» — своя без собственной сессии
	/// (<see cref="Route"/> возвращает <c>TakeWithSession=false</c>); «Освободить» — своя либо при праве переназначения.
	/// Закрытая задача = без действий.</para>
	/// <para>Видимость в очередях делает сервер.</para></remarks>
	public static IReadOnlyList<TaskAction> Actions(TsdTaskItem t, string mySub, bool canAssign)
	{
		// Done and cancelled tasks return an empty list before any ownership check, even for the
		// owner or an assigner.
		if (t.Status.IsClosed()) return [];
		var mine = t.TakenBy(mySub);
		var list = new List<TaskAction>();
		switch (t.Status)
		{
			// A new task that is not addressed to this user gets no action at all, not even for
			// someone with canAssign.
			case TsdTaskStatus.New when t.ForMe:
				list.Add(TaskAction.Take);
				break;
			case TsdTaskStatus.Taken or TsdTaskStatus.InProgress:
				if (mine) list.Add(TaskAction.Open);      // Открыть — только свою
				// Done is offered only for kinds that route with TakeWithSession=false: Transfer,
				// Picking and a recount with a TSDS: target.
				if (mine && !Route(t).TakeWithSession) list.Add(TaskAction.Done);
				// Release is the one action canAssign unlocks on another user's task.
				if (mine || canAssign) list.Add(TaskAction.Release);
				break;
		}
		return list;
	}

	/// <summary>Упорядочивание очереди: мои взятые сверху, затем новые, назначенные мне, затем остальные. Внутри группы сохраняется исходный порядок.</summary>
	public static IReadOnlyList<TsdTaskItem> Ordered(IEnumerable<TsdTaskItem> list, string mySub)
	{
		// The index is captured before sorting and used as the tie-break, so the order inside each
		// group matches the input even though OrderBy is already stable.
		return list.Select((t, i) => (t, i)).OrderBy(x => x.t.TakenBy(mySub) ? 0 : x.t.Status == TsdTaskStatus.New && x.t.ForMe ? 1 : 2).ThenBy(x => x.i).Select(x => x.t).ToList();
	}
}
