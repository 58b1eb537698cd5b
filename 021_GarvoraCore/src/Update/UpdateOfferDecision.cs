/*
 * Update offer choice: None as the zero default, Wait, or Offer.
 */
namespace Garvora.Core.Update;

public enum UpdateOfferDecision
{
    None,
    Wait,
    Offer,
}
