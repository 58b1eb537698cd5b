using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// Исход канала. Ok -> Data несёт result (касса разбирает по контракту); сеть/HTTP != 200/
/// неразбор -> !Ok обоих видов, отличие в Definite (заведомо не принято vs неопределившееся).
/// </summary>
public sealed record AdjustCorrectionOutcome(
    bool Ok, JsonNode? Data = null, string? Error = null, bool Definite = false);
