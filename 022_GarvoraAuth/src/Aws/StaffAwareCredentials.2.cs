namespace Garvora.Auth.Aws;

/// <summary>
/// S3-сторона = выбору адаптера: сотрудник — кредами брокера с его арендатором;
/// клиент — кредами Identity Pool пула юзера. Любой сбой брокера → фолбэк на пул
/// юзера (ADR-1 §4.8 F-4); сотрудник вне аренд-схемы (брокер = Forbidden/null)
/// акселератором ADR-3 §2.2 не пользуется и работает пулом юзера. Замок — из
/// ответа брокера, а не из памяти.
/// </summary>
public sealed class StaffAwareCredentials : IS3CredentialsSource
{
    private readonly IdentityCredentialsProvider _identity;
    private readonly StorageSessionBroker _broker;
    private readonly Func<CancellationToken, Task<(string Actor, string Tenant)?>> _staff;

    public StaffAwareCredentials(
        IdentityCredentialsProvider identity,
        StorageSessionBroker broker,
        Func<CancellationToken, Task<(string Actor, string Tenant)?>> staffIdentity)
    {
        _identity = identity;
        _broker = broker;
        _staff = staffIdentity;
    }

    public async Task<ResolvedS3Credentials> ResolveAsync(CancellationToken ct = default)
    {
        (string Actor, string Tenant)? staff = null;
        // A failed staff lookup is treated as a client user and goes to the identity pool.
        try { staff = await _staff(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { /* не сотрудник / офлайн */ }

        if (staff is { } s)
        {
            AwsCredentials? creds = null;
            // ignoreCooldown is false, so during the broker cooldown staff quietly use pool
            // credentials without any broker request.
            try { creds = await _broker.CredentialsAsync(s.Actor, s.Tenant, false, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* ответ «не сотрудник»/ошибка → фолбэк */ }
            // Only broker credentials are marked StaffOverride; the pool fallback always comes
            // back with StaffOverride false.
            if (creds is not null) return new ResolvedS3Credentials(creds, StaffOverride: true);
        }

        return await _identity.ResolveAsync(ct).ConfigureAwait(false);
    }

    public void Invalidate()
    {
        // Both caches are cleared because the sub stays the same across sessions and would not
        // clear the identity cache by itself.
        _identity.Invalidate();   // sub не меняется на смене сессии — Б4: мимо кэша
        _broker.Clear();
    }
}
