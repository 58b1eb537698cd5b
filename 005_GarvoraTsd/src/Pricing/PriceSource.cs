/*
 * Lists where a price came from: catalog, override, own or legacy.
 */
namespace Garvora.Tsd.Pricing;

public enum PriceSource { Catalog, Override, Own, Legacy }
