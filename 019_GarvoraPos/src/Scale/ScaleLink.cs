namespace Garvora.Pos.Scale;

/// <summary>What the weigh sheet shows about the scale: a live reading, still looking for the
/// first one, or no scale.</summary>
public enum ScaleLink { Live, Searching, NoScale }
