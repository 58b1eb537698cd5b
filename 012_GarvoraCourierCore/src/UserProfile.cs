/*
 * Parses a user's profile JSON into the account's email and name plus one membership entry per key
 * of the locations object, kept in the order the keys appear.
 */
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>Per-location membership (active/domain/status/name).</summary>
public sealed record UserProfileLocation(bool? Active, string? DomainName, string? Name, string? Status);

/// <summary>
/// The user's profile across all locations.
/// </summary>
public sealed record UserProfile(
    IReadOnlyList<KeyValuePair<string, UserProfileLocation>> Locations,
    string? Email, string? Name)
{
    public static UserProfile Parse(string raw)
    {
        var o = Lenient.ParseObject(raw);
        var locs = new List<KeyValuePair<string, UserProfileLocation>>();
        // Without a locations object the list stays empty rather than null.
        if (o["locations"] is JsonObject lobj)
            foreach (var (id, node) in lobj)
            {
                // A location whose value is not an object still gets an entry under its id, with
                // all four fields null.
                var m = node as JsonObject;
                locs.Add(new KeyValuePair<string, UserProfileLocation>(id, new UserProfileLocation(
                    m is null ? null : Lenient.Bool(m["active"]),
                    m is null ? null : Lenient.Str(m["domainName"]),
                    m is null ? null : Lenient.Str(m["name"]),
                    m is null ? null : Lenient.Str(m["status"]))));
            }
        return new UserProfile(locs, Lenient.Str(o["email"]), Lenient.Str(o["name"]));
    }
}
