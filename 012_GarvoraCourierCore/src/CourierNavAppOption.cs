namespace Garvora.Courier.Core;

/// <summary>
/// One choice in the courier's navigation-app chooser.
/// <see cref="Id"/> is the component's own identity, left opaque.
/// </summary>
public sealed record CourierNavAppOption(
    /// <summary>The component identity the shell hands back at resolve time.</summary>
    string Id,
    /// <summary>The option's display label, resolved by the shell.</summary>
    string Label,
    /// <summary>True when the per-device preference currently names this option.</summary>
    bool Selected
);
