namespace Garvora.Pos.Catalog;

/// <summary>Per-sleutel uiterlijk uit de lay-out: wie drukt, welke kleur.</summary>
public sealed record PosPadKeyLook(string Action, string? Tone = null);

