/*
 * Pairs a settlement method name with the stored-value tender it settles.
 */
using Garvora.Device;

namespace Garvora.Pos.Money;

public sealed record StoredValueSettle(string Method, StoredValueTender Tender);
