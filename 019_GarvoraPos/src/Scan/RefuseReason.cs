namespace Garvora.Pos.Scan;

/// <summary>Why a scanned product cannot be sold, or why the attempt is suspect.</summary>
public enum RefuseReason {
    /// <summary>Marked unavailable, pinned off the menu, or rotated out.</summary>
    Unavailable,
    /// <summary>Alcohol outside the permitted hours.</summary>
    AlcoholCurfew,
    /// <summary>An alcohol SKU rule, Russia.</summary>
    AlcoholSkuRu,
    /// <summary>An ЕГАИС fixation rule, Russia.</summary>
    EgaisFixationRu,
    /// <summary>A regulated marked good (ЧЗ), Russia.</summary>
    MarkingRu,
    /// <summary>A weighed good with a marking code, Russia: the code carries no weight.</summary>
    MarkingWeighedRu,
    /// <summary>An EGAIS bottle whose excise stamp cannot be read here.</summary>
    EgaisNotReadable,
    /// <summary>A Chestny ZNAK code where the excise stamp was required.</summary>
    EgaisWrongMarkKind,
    /// <summary>A weighed marked good while marking in the receipt is on: not wired yet.</summary>
    YoungMarkingNotWired,
}
