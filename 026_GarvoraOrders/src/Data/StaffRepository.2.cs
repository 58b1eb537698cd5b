using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Orders.Data;

/// <summary>
/// Resolves the signed-in staff member's identity (name and role) from the session and the owner's
/// `staff/employees.json`, and lists the owner's employees.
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

    /// <summary>The current user's identity. Name, role, owner and the employee record are each
    /// best-effort: a failure in one leaves it unset and <see cref="Resolve"/> falls back.</summary>
    public async Task<StaffIdentity> IdentityAsync(CancellationToken ct = default)
    {
        // Only the user sub is required; a failure here propagates, unlike the best-effort lookups
        // below.
        var sub = await _sessions.CurrentUserSubAsync(ct).ConfigureAwait(false);
        string? name = null;
        string? role = null;
        string? owner = null;
        try { name = await _sessions.CurrentNameAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        try { role = await _sessions.CurrentRoleAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        try { owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        EmployeeEntry? employee = null;
        // Without an owner id there is no employees path, so the record stays null and Resolve
        // falls back to token values.
        if (owner != null)
        {
            try
            {
                var raw = await _storage
                    .DownloadTextAsync(_sessions.Brand.DataBucket, $"users/{owner}/staff/employees.json", ct)
                    .ConfigureAwait(false);
                // First record whose Sub matches exactly; a null index or no match leaves the
                // employee null.
                employee = GarvoraJson.Deserialize<EmployeesIndex>(raw)?.Employees.FirstOrDefault(x => x.Sub == sub);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        return Resolve(sub, owner, employee, name, role);
    }

    /// <summary>The owner's employee list; empty when the file holds none.</summary>
    public async Task<IReadOnlyList<EmployeeEntry>> EmployeesAsync(CancellationToken ct = default)
    {
        // Unlike IdentityAsync, failures here are not caught and reach the caller.
        var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
        var raw = await _storage
            .DownloadTextAsync(_sessions.Brand.DataBucket, $"users/{owner}/staff/employees.json", ct)
            .ConfigureAwait(false);
        return GarvoraJson.Deserialize<EmployeesIndex>(raw)?.Employees ?? new List<EmployeeEntry>();
    }

    /// <summary>Name: employee record → token name → "—". Role: employee record → token role →
    /// "owner" when the user is the owner, else "waiter".</summary>
    public static StaffIdentity Resolve(string sub, string? owner, EmployeeEntry? employee, string? tokenName, string? tokenRole)
    {
        // Whitespace-only values count as absent at each step, so "—" is the final fallback when
        // nothing usable exists.
        var name = !string.IsNullOrWhiteSpace(employee?.Name) ? employee.Name
                 : !string.IsNullOrWhiteSpace(tokenName) ? tokenName
                 : "—";
        var role = !string.IsNullOrWhiteSpace(employee?.Role) ? employee.Role
                 : !string.IsNullOrWhiteSpace(tokenRole) ? tokenRole
                 : owner == sub ? "owner" : "waiter";
        return new StaffIdentity(sub, name, role);
    }
}
