namespace Garvora.Core.Models;

/// <summary>"Admis" (accepté)の in Order du 否: Payload métier protocole pour audit の唯一の source。
/// v0 du platform ne remplit que channel/createdVia/tableId/placedAt(serveur)/waiterSource。
/// acceptedAt/acceptedBy* は v1.1 Platform で EnrichPlatformFacts surchargera (renseignés ultérieurement).</summary>
public sealed record OrderAcceptanceFacts(
    string? Channel = null, string? CreatedVia = null, string? TableId = null, string? PlacedAt = null, string? WaiterSource = null,
    string? AcceptedAt = null, string? AcceptedBySub = null, string? AcceptedByName = null, string? AcceptedByApp = null);
