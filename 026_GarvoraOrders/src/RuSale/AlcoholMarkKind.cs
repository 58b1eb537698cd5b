namespace Garvora.Orders.RuSale;

/// <summary>The mark a sold line must carry: the federal special (excise) stamp of licensed alcohol (Fsm), or a
/// Chestny Znak code (Cz). <see cref="Excise"/> is the POS's name for the same stamp.</summary>
public enum AlcoholMarkKind { Fsm, Cz, Excise = Fsm }

/// <summary>How a line of licensed alcohol is sold: the whole bottle, a portion of it, or a portion without a known
/// bottle volume.</summary>
public enum EgaisLineShape { Bottle, Portion, NoTare }
