namespace Garvora.Pos.Taking;

/// <summary>Why a combo choice cannot be picked: not in the menu, stopped, or a Russian
/// alcohol or marked item that a combo may not carry.</summary>
public enum PosComboBlock { Missing, Unavailable, RuAlcohol, RuMarking }
