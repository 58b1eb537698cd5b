namespace Garvora.Sync.Autonomy;

/// <summary>A grant given to a person.</summary>
public sealed record PosPersonGrant(string Kind, string Id, string Grant, string Pin = "");
