using Garvora.Core.Support;

namespace Garvora.Auth.Aws;

/// <summary>
/// Поставщик S3-доступа с учётом staff-роли: для staff-оператора — кред брокера
/// по паре actor/tenant; если оператора нет или брокер не дал кред — S3-доступ Identity Pool.
/// </summary>
public sealed class StaffAwareCredentials : IS3CredentialsSource
{
    private readonly IdentityCredentialsProvider _identity;
    private readonly StorageSessionBroker _broker;
    private readonly Func<CancellationToken, Task<(string Actor, string Tenant)?>> _staff;

    public StaffAwareCredentials(
        IdentityCredentialsProvider identity, StorageSessionBroker broker,
        Func<CancellationToken, Task<(string, string)?>> staffIdentity)
        => (_identity, _broker, _staff) = (identity, broker, staffIdentity);

    public async Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default)
    {
        (string Actor, string Tenant)? staff = null;
        // Null means not staff. A failure to resolve the operator is handled the same way.
        try { staff = await _staff(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // не удалось определить оператора — обычный путь (fail-open); отмену не глотаем
        }

        if (staff is { } s)
        {
            AwsCredentials? creds = null;
            try
            {
                // ignoreCooldown=false: после сбоя брокер не вызывается на каждом запросе.
                creds = await _broker.CredentialsAsync(s.Actor, s.Tenant, false, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // сбой брокера — fail-open на S3-доступ Identity Pool
            }

            // The staff flag is true only for broker credentials.
            if (creds is not null) return new ResolvedS3Credentials(creds, true);
        }

        // Reached for non-staff callers, and when the broker returns null (cooldown, no token,
        // tenant mismatch, bad reply) or throws.
        return await _identity.ResolveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Сброс S3-доступа: и кеша <see cref="IdentityCredentialsProvider"/>, и кеша брокера.
    /// </summary>
    public void Invalidate()
    {
        _identity.Invalidate();
        // This also lifts the broker cooldown, so the next staff call tries the broker
        // immediately.
        _broker.Clear();
    }
}
