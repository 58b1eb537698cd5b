using Garvora.Core;

namespace Garvora.Pos.Money.GiftCardLoad;

/// <summary>
/// Completion of a load or activation.
/// </summary>
public sealed record GiftCardLoadDone(
    string Kind,
    string CardId,
    string Last4,
    long BalanceMinor,
    string LoadId,
    bool Duplicate);
