using System.Text.Json.Nodes;
using Garvora.Print;

namespace Garvora.Tsd.Egais;

/// <summary>Состояние экрана. Неизменяемая запись; каждый переход — копия.</summary>
public sealed record EgaisUiState
{
    /// <summary>
    /// A new state starts in Checking, with one shared instance, until the bridge link is
    /// confirmed.
    /// </summary>
    public BridgeState Bridge { get; init; } = BridgeState.Checking.Instance;
    public string? PairedHost { get; init; }
    public PairDraft Pair { get; init; } = new();

    /// <summary>
    /// Without an init value this defaults to the enum's zero member, which is the opening tab.
    /// </summary>
    public EgaisTab Tab { get; init; }

    // Накладные (список ТТН).
    public IReadOnlyList<EgaisWaybill> Waybills { get; init; } = Array.Empty<EgaisWaybill>();
    /// <summary>
    /// Separate from Waybills because an empty list alone cannot tell "not fetched yet" from
    /// "fetched, no waybills".
    /// </summary>
    public bool WaybillsLoaded { get; init; }
    public bool WaybillsLoading { get; init; }
    public EgaisProblem? WaybillsProblem { get; init; }

    /// <summary>Раскрытая накладная; null — список свёрнут.</summary>
    public EgaisWaybill? Open { get; init; }
    public int RecRev { get; init; }
    /// <summary>Результат последнего скана.</summary>
    public MarkVerdict? ScanNote { get; init; }

    public bool Sending { get; init; }
    public SendOutcome? SendResult { get; init; }
    /// <summary>Акт последней отправки.</summary>
    public JsonObject? LastAct { get; init; }

    public EgaisDocStatus? DocStatus { get; init; }
    public EgaisProblem? DocStatusProblem { get; init; }

    // Списание.
    public IReadOnlyList<WriteoffItem> Writeoff { get; init; } = Array.Empty<WriteoffItem>();
    public WriteoffRefusal? WriteoffNote { get; init; }
    /// <summary>Код марки, ожидающий обработки.</summary>
    public string? PendingMark { get; init; }

    // Остатки.
    public IReadOnlyList<EgaisRest> Rests { get; init; } = Array.Empty<EgaisRest>();
    /// <summary>
    /// Rests has an initializer, so like the other lists it is empty until assigned.
    /// </summary>
    public bool RestsLoading { get; init; }
    public EgaisProblem? RestsProblem { get; init; }

    /// <summary>Причина списания — из справочника.</summary>
    public string Reason { get; init; } = EgaisRules.WriteoffReasons[0];
}
