/*
 * Defines four reservation status strings and a membership test for them.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.Layaway;

/// <summary>The register's reservation status values.</summary>
public static class LayawayHold
{
    public const string Held = "held",
        Short = "short",
        Untracked = "untracked",
        Failed = "failed";

    /// <summary>
    /// Matching is exact and case-sensitive, so null or any other string returns false.
    /// </summary>
    public static bool Known(string h) => h is Held or Short or Untracked or Failed;
}
