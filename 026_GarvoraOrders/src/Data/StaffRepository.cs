using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Orders.Data;

/// <summary>
/// Who is signed in, and what they are called. Reads the owner's employee registry, with the
/// session token's own claims as the fallback.
/// </summary>
public sealed class StaffRepository
{
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;

    public StaffRepository(IS3Storing storage, ISessionProviding sessions)
    {
        _storage = storage;
        _sessions = sessions;
    }

    /// <summary>
    /// The signed-in operator. An unreadable registry or claim degrades to what could be read
    /// rather than failing.
    /// </summary>
    public async Task<StaffIdentity> IdentityAsync(CancellationToken ct = default)
    {
        // The subject is not guarded: a failure here propagates, unlike the optional claims below.
        var sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);

        var claimName = (string?)null;
        // Each claim is read on its own, and a failure leaves it null without stopping the rest.
        try { claimName = await _sessions.CurrentNameAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        var claimRole = (string?)null;
        try { claimRole = await _sessions.CurrentRoleAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }

        var owner = (string?)null;
        try { owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }
        var email = (string?)null;
        try { email = await _sessions.CurrentEmailAsync(ct).ConfigureAwait(false); } catch (Exception ex) when (ex is not OperationCanceledException) { }

        EmployeeEntry? employee = null;
        if (owner is not null)
        {
            try
            {
                var list = GarvoraJson.Deserialize<EmployeesIndex>(await _storage.DownloadTextAsync(
                    _sessions.Brand.DataBucket, "users/" + owner + "/staff/employees.json", ct).ConfigureAwait(false));
                // The first entry with a matching Sub wins, and no match leaves employee null.
                employee = list?.Employees.FirstOrDefault(x => x.Sub == sub);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }

        var id = Resolve(sub, owner, employee, claimName, claimRole);

        // A name equal to the local part of the email is not taken as a person's name.
        var derived = -1;
        var emailLocal = email is { } e ? e.IndexOf('@') : -1;
        if (emailLocal > 0 && string.Equals(id.Name, email![..emailLocal], StringComparison.OrdinalIgnoreCase)) derived = 0;

        // A registry name always counts as a person's name, even if it equals the email's local
        // part. The placeholder "—" never does.
        return id with { IsPersonName = !string.IsNullOrWhiteSpace(employee?.Name) || (id.Name != "—" && derived < 0) };
    }

    /// <summary>
    /// The workforce roster, in the order the list was saved.
    /// </summary>
    public async Task<IReadOnlyList<EmployeeEntry>> EmployeesAsync(CancellationToken ct = default)
    {
        var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var raw = await _storage.DownloadTextAsync(_sessions.Brand.DataBucket, "users/" + owner + "/staff/employees.json", ct).ConfigureAwait(false);
        // An empty registry body gives an empty list, but a failed download propagates, unlike in
        // IdentityAsync.
        return GarvoraJson.Deserialize<EmployeesIndex>(raw)?.Employees ?? new List<EmployeeEntry>();
    }

    /// <summary>
    /// The registry entry, when there is one, wins for name and role; the token's own claims are
    /// the fallback. With neither, the owner's own <paramref name="sub"/> is an owner and anyone else a waiter.
    /// </summary>
    public static StaffIdentity Resolve(string sub, string? owner, EmployeeEntry? employee, string? tokenName, string? tokenRole)
    {
        var name = !string.IsNullOrWhiteSpace(employee?.Name) ? employee!.Name
                 : !string.IsNullOrWhiteSpace(tokenName) ? tokenName! : "—";
        var role = !string.IsNullOrWhiteSpace(employee?.Role) ? employee!.Role
                 : !string.IsNullOrWhiteSpace(tokenRole) ? tokenRole! : owner == sub ? "owner" : "waiter";
        return new StaffIdentity(sub, name, role);
    }
}
