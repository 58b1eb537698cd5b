using Garvora.Core.Storage;
using Garvora.Core.Support;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace Garvora.Courier.Core;

/// <summary>Staff-directory reads for the signed-in account.</summary>
public sealed class StaffRepository
{
    private readonly IS3Storing _s3;
    private readonly ICourierAccount _account;

    public StaffRepository(IS3Storing s3, ICourierAccount account)
    {
        _s3 = s3;
        _account = account;
    }

    /// <summary>One employee's display name from the account's
    /// <c>users/{userId}/staff/employees.json</c> index. On any failure, or
    /// when the name is blank, <paramref name="fallback"/> is returned.</summary>
    public async Task<string?> ResolveDisplayNameAsync(
        string sub, string? fallback, CancellationToken ct = default)
    {
        try
        {
            var userId = await _account.OwnerIdAsync(ct).ConfigureAwait(false);
            var brand = await _account.BrandAsync(ct).ConfigureAwait(false);
            var raw = await _s3.DownloadTextAsync(
                    brand.DataBucket, $"users/{userId}/staff/employees.json", ct)
                .ConfigureAwait(false);
            // Sub is compared ordinally and case-sensitively; the first matching entry wins.
            var name = EmployeesIndex.Parse(raw)
                .FirstOrDefault(e => e.Sub == sub)?.Name;
            // A blank name gives the fallback, which may itself be null.
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A missing index, a read error or bad JSON all yield the fallback; cancellation still
            // propagates.
            return fallback;
        }
    }
}
