namespace Garvora.Tsd.Receiving;

/// <summary>Локализуемые сообщения экрана Приёмки.</summary>
public sealed record ReceivingMessage(
    ReceivingMessageKind Kind,
    string? Arg = null,
    bool Error = true,
    string? Planned = null,
    IReadOnlyList<PoOrderOutcome>? Orders = null)
{
    /// <summary>
    /// Orders is compared element by element, and a null list counts as equal to an empty one, so
    /// value equality holds when one message carries no order outcomes.
    /// </summary>
    public bool Equals(ReceivingMessage? o) =>
        o is not null && Kind == o.Kind && Arg == o.Arg && Error == o.Error && Planned == o.Planned
        && (Orders ?? Array.Empty<PoOrderOutcome>()).SequenceEqual(o.Orders ?? Array.Empty<PoOrderOutcome>());
    /// <summary>
    /// Orders is left out of the hash, so messages that are equal always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Arg, Error, Planned);
}

/// <summary>Упаковка, начатая до маркировки разрыва: черновик + предзаполнение доиска (baseline).</summary>
public sealed record PendingBatch(ReceivingLineDraft Draft, BatchInput? Prefill);

/// <summary>Ожидается доиск упаковки для замещающей позиции.</summary>
public sealed record PendingSubstitute(ReceivingLineDraft Draft);
