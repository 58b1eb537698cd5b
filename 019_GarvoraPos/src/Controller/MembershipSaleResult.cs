using Garvora.Pos.Money;
using Garvora.Pos.Money.Membership;

namespace Garvora.Pos.Controller;

/// <summary>
/// Vente d'une création d'abonnement (achat de forfait) : l'abonnement émis
/// (<see cref="Membership"/>) et le résultat de la vente qui le règle (<see cref="Sale"/>).
/// </summary>
public sealed record MembershipSaleResult(
    IssuedMembership Membership,
    StandaloneSaleResult Sale);
