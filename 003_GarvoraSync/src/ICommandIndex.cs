namespace Garvora.Sync;

/// <summary>Представление журнала команд для радара.</summary>
/// <remarks>
/// <para>Интерфейс описывает только вопросы к журналу. Как именно достаётся ответ, скрыто: сейчас — полный скан (<see cref="ScanCommandIndex"/>); другая реализация может заменить его без переписывания потребителей.</para>
/// </remarks>
public interface ICommandIndex
{
    /// <summary>Записи после <paramref name="afterSeq"/> в порядке записи, не более <paramref name="limit"/>.</summary>
    IReadOnlyList<JournalRow> Page(long afterSeq, int limit);

    /// <summary>Полные записи после <paramref name="afterSeq"/> в порядке записи, не более <paramref name="limit"/>.</summary>
    IReadOnlyList<CommandRecord> RecordsPage(long afterSeq, int limit);

    /// <summary>Ряды по сущности по порядку записи.</summary>
    IReadOnlyList<JournalRow> OfEntity(string entity);

    /// <summary>Ряды состояния в порядке планового срока (<see cref="CommandRecord.NextAttemptAtMs"/>), затем <see cref="CommandRecord.Seq"/>. Курсор (<paramref name="afterMs"/>, <paramref name="afterSeq"/>) задаёт, с какого места продолжить; не более <paramref name="limit"/>.</summary>
    IReadOnlyList<JournalRow> ByNextAttempt(CommandState state, long afterMs, long afterSeq, int limit);

    /// <summary>Ряды состояния в порядке возраста (<see cref="CommandRecord.CreatedAtMs"/>), затем <see cref="CommandRecord.Seq"/>. Курсор (<paramref name="afterMs"/>, <paramref name="afterSeq"/>) позволяет пройти сквозь ряды с равным <see cref="CommandRecord.CreatedAtMs"/>; не более <paramref name="limit"/>.</summary>
    IReadOnlyList<JournalRow> ByAge(CommandState state, long afterMs, long afterSeq, int limit);

    /// <summary>Операции, у которых данная указана в <see cref="CommandRecord.Deps"/>.</summary>
    IReadOnlyList<string> Dependents(string operationId);

    /// <summary>Те из <paramref name="operationIds"/>, что уже есть в реестре (<see cref="CommandRecord.OperationId"/>), — одним обходом источника.</summary>
    IReadOnlySet<string> Present(IReadOnlyCollection<string> operationIds);

    /// <summary>Группы ряда — в любом порядке.</summary>
    IReadOnlyList<JournalBucket> Buckets();
}
