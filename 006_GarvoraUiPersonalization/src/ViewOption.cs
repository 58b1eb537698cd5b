namespace Garvora.UiPersonalization;

using System.Collections.Generic;

/// <summary>One per-window setting a surface offers to the resolver: <c>scope</c>
/// declares which layer moves this option — <c>"person"</c> follows the
/// person across devices, <c>"device"</c> is device-local and never syncs across a
/// person's other devices. An unknown id, another scope, or a value the option doesn't
/// allow → unknown → resolved away, never carried through.</summary>
public sealed record ViewOption(
    string Id,
    string Kind,
    string Scope,
    bool Required = false,
    IReadOnlyList<string> Values = null,
    IReadOnlyList<string> LockedValues = null,
    double? Min = null,
    double? Max = null);
