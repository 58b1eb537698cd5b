namespace Garvora.Pos.Money.PayLink;

/// <summary>A pay link's settings: whether it is on, how long a link lives and which channels may carry it.</summary>
public sealed record PosPayLinkSettings(bool Enabled, int TtlMinutes, IReadOnlyList<string> Channels);
