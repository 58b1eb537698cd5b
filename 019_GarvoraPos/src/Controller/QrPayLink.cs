namespace Garvora.Pos.Controller;

/// <summary>
/// Lien QR de paiement public d'une commande POS : <see cref="Url"/> = /pay/{key}
/// sur la base configurée du controller ; <see cref="Key"/> la clé opaque persistée sur la commande.
/// </summary>
public sealed record QrPayLink(string OrderId, string Key, string Url);
