namespace Garvora.Pos.Card;

/// <summary>UI-ready text — the shell only renders it. <see cref="Small"/>
/// marks the fine print under a title; <see cref="TestId"/> is the
/// content-desc a title speaks as.</summary>
public sealed record CardChargeLine(string Text, bool Small = false, string? TestId = null);
