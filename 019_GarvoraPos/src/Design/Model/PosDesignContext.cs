using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// <summary>Everything the editor needs that isn't the workspace itself.</summary>
public sealed record PosDesignContext
{
    public string Platform { get; init; } = "";  // android | tauri | maui
    /// <summary>This device's id (machine FINGERPRINT, Android ANDROID_ID).</summary>
    public string DeviceId { get; init; } = "";
    /// <summary>This device's kind (android | tauri | maui).</summary>
    public string DeviceKind { get; init; } = "";
    /// <summary>This device's form factor (phone | tablet | desktop).</summary>
    public string? FormFactor { get; init; }
    /// <summary>Friendly per-device name (the device-choice "Name:" box). Null \u2192 formFactor-kind.</summary>
    public string? DeviceName { get; init; }
    /// <summary>Injome time, pre-formatted "YYYY-MM-DD HH:mm:ss". Host-supplied so the editor stays pure.</summary>
    public string? Now { get; init; }
    /// <summary>Fresh syncId for new ordButtons.</summary>
    public string? NewId { get; init; }
    /// <summary>Fresh id for new posCustomButtons.</summary>
    public string? NewButtonId { get; init; }
    public PosCustomButtonRefs? Refs { get; init; }
    /// <summary>Operator choices backing the listRef:/styleRef: prefixes, keyed by prefix.</summary>
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>>? SupportedLists { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyCollection<string>>? SupportedChoiceStyles { get; init; }
    public IReadOnlyCollection<string>? SupportedChoiceAutoTable { get; init; }
    /// <summary>Name for a brand-new workspace; null \u2192 "POS".</summary>
    public string? DefaultName { get; init; }
    /// <summary>Devices already on this account — lets the editor shape field:device:&lt;label&gt; fields.</summary>
    public IReadOnlyCollection<string>? KnownDevices { get; init; }

    /// <summary>
    /// Falls back to PosDesignJson.Now() only when the host leaves Now null. Supplying Now keeps
    /// the editor's output independent of the device clock, so identical inputs give identical
    /// workspaces.
    /// </summary>
    internal string NowIso => Now ?? PosDesignJson.Now();
}

/// <summary>A rejected design mutation; opIdx is 0-based, -1 = nothing applied.</summary>
public sealed record PosDesignOpError(string Code, int Op);

/// <summary>Result of a design mutation (op batch or import). Error non-null = nothing applied.</summary>
public sealed record PosDesignOpsResult(JsonObject Workspace, PosDesignOpError? Error);
