namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// A guest's own allergy, carried from the cart line onto the ticket.
/// </summary>
/// <param name="Codes">The allergy codes the guest marked.</param>
/// <param name="Note">The guest's own words about the allergy, when they typed more than a code.</param>
public sealed record KitchenGuestAllergy(IReadOnlyList<string> Codes, string? Note = null);
