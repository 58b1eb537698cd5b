using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// Per-location payment configuration.
/// </summary>
public sealed record LocationPayments : WireModel
{
    /// <summary>Whether online card payments are enabled at this location.</summary>
    public bool? OnlineEnabled { get; set; }

    /// <summary>
    /// Provider connection records keyed by provider ID.
    /// </summary>
    public Dictionary<string, LocationPaymentProvider>? Providers { get; set; }

    /// <summary>
    /// Returns <c>true</c> when at least one provider is enabled and online payments are on.
    /// </summary>
    public bool HasEnabledOnlineProvider()
    {
        // A missing flag counts as off, so null and false both block online payment before any
        // provider is checked.
        if (!OnlineEnabled.GetValueOrDefault())
        {
            return false;
        }

        // Null or empty Providers gives false. A provider whose Enabled is null counts as
        // disabled.
        return Providers is not null && Providers.Values.Any(p => p.Enabled.GetValueOrDefault());
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("LocationPayments");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("OnlineEnabled = ");
        builder.Append(OnlineEnabled.ToString());
        builder.Append(", Providers = ");
        // Dictionary has no content-aware ToString, so only its type name is printed, not the
        // provider entries.
        builder.Append((object?)Providers);
        return true;
    }
}
