using System;
using Garvora.Core;

namespace Garvora.Pos.Money.GiftCardLoad;

/// <summary>
/// Result of a lookup for load or activation.
/// </summary>
public sealed record GiftCardLookup(
    bool Valid,
    string? Reason = null,
    string? CardId = null,
    string? Last4 = null,
    long? BalanceMinor = null,
    bool Loadable = false,
    bool Activatable = false,
    bool InPool = false,
    bool Physical = false);

/// <summary>
/// What the till may do with a looked-up card: activate it, load it, or nothing.
/// </summary>
public abstract record GiftCardLoadMode
{
    /// <summary>
    /// The private constructor closes the set of modes to the three nested records, so a switch
    /// over a mode need handle only these.
    /// </summary>
    private GiftCardLoadMode() { }

    public sealed record Activate(bool InPool) : GiftCardLoadMode;

    public sealed record Load(long BalanceMinor, string Last4, bool Physical)
        : GiftCardLoadMode;

    public sealed record Blocked(string Reason) : GiftCardLoadMode;

    /// <summary>
    /// Blocked yields null, so a null Kind means the till neither activates nor loads.
    /// </summary>
    public string? Kind => this switch
    {
        Activate => "activate",
        Load => "load",
        _ => null
    };
}

/// <summary>
/// Failure of a load or activation, identified by an error code.
/// </summary>
public sealed class GiftCardLoadException(string code) : Exception(code)
{
    public string Code { get; } = code;

    public bool Final => PosGiftCardLoad.IsFinalError(Code);
}
