/*
 * Holds one payment provider's enabled flag and mode string as a WireModel record; ToString wraps
 * the output of PrintMembers in "LocationPaymentProvider { ... }".
 */
using System.Text;
using Garvora.Core.Json;

namespace Garvora.Core.Models;

/// <summary>
/// Per-provider configuration nested under <see cref="LocationPayments.Providers"/>.
/// </summary>
public sealed record LocationPaymentProvider : WireModel
{
    /// <summary>Whether this provider is active for the location.</summary>
    public bool? Enabled { get; set; }

    /// <summary>
    /// Connection mode.
    /// </summary>
    public string? Mode { get; set; }

    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("LocationPaymentProvider");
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
        // Base members print first; the comma separator is added only when the base reports that
        // it wrote something.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("Enabled = ");
        // A null Enabled prints as an empty string, giving "Enabled = , Mode = ..."; a null Mode
        // likewise appends nothing after its label.
        builder.Append(Enabled.ToString());
        builder.Append(", Mode = ");
        builder.Append((object?)Mode);
        return true;
    }
}
