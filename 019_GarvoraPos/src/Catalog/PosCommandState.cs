namespace Garvora.Pos.Catalog;

/// <summary>What a rule says about one command when the situation decides it.</summary>
/// <param name="Id">The command the rule is about.</param>
/// <param name="Enabled">Whether the button is pressable.</param>
/// <param name="Badge">A number beside the button; zero leaves it bare.</param>
public sealed record PosCommandState(string Id, bool Enabled, int Badge = 0);
