/*
 * Loads the account view for the signed-in owner. Session fields come from the session service,
 * with any failure turned into null, and the profile and balance JSON come from storage under
 * users/{sub}/. LoadAsync may call emit twice: first with a cache snapshot when a cached profile
 * exists, then with either a network snapshot or, on failure, a cache snapshot that carries the
 * classified error. Build turns the raw JSON into AccountInfo with defaults, and
 * SubscriptionUrlAsync builds the portal subscription link.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Core.Storage;

namespace Garvora.Business.Account;

/// <summary>
/// Репозиторий раздела «Учётная запись» — сессия и профиль users/{sub}/….
/// </summary>
public sealed class AccountRepository(BusinessEnv env)
{
    /// <summary>Сначала кэш, затем сеть; при неудаче сети — снова кэш с причиной сбоя.</summary>
    public async Task LoadAsync(Action<Snapshot<AccountInfo>> emit, CancellationToken ct = default)
    {
        var sub = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Email falls back to an empty string, while name and role stay null when their lookup
        // fails.
        var email = await Safe(() => env.Sessions.CurrentEmailAsync(ct)).ConfigureAwait(false) ?? "";
        var name = await Safe(() => env.Sessions.CurrentNameAsync(ct)).ConfigureAwait(false);
        var role = await Safe(() => env.Sessions.CurrentRoleAsync(ct)).ConfigureAwait(false);
        var profile = "users/" + sub + "/userprofile.json";
        var balanceKey = "users/" + sub + "/profile/balance.json";
        var stale = env.Storage.PeekText(env.DataBucket, profile);
        var staleBalance = env.Storage.PeekText(env.DataBucket, balanceKey);
        // The early cache snapshot is emitted only when a cached profile exists; a cached balance
        // alone never triggers it.
        if (stale is not null) emit(new Snapshot<AccountInfo>(Build(email, name, role, stale, staleBalance), ReadSource.Cache));
        try
        {
            var raw = await env.ReadOrNullAsync(profile, ct).ConfigureAwait(false);
            string? bal;
            // A failed balance read does not fail the load: the cached balance is kept and the
            // profile still comes from the network.
            try { bal = await env.ReadOrNullAsync(balanceKey, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { bal = staleBalance; }
            emit(new Snapshot<AccountInfo>(Build(email, name, role, raw, bal), ReadSource.Network));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation propagates instead of reaching this branch; when stale is also null,
            // Build falls back to its defaults.
            emit(new Snapshot<AccountInfo>(Build(email, name, role, stale, staleBalance), ReadSource.Cache, StorageReadFailures.Classify(e)));
        }
    }

    /// <summary>Тихое исполнение источника данных: «нет значения» вместо ошибки.</summary>
    private static async Task<string?> Safe(Func<Task<string?>> f)
    {
        try { return await f().ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Сведения учётной записи из профиля и баланса.</summary>
    internal static AccountInfo Build(string? email, string? name, string? role, string? profileRaw, string? balanceRaw)
    {
        var p = BusinessEnv.ParseObject(profileRaw);
        // A missing profile yields plan free, currency USD and country GE.
        var plan = p?.Str("subscription") ?? "free";
        var currency = p?.Str("defaultCurrency") ?? "USD";
        var country = p?.Str("defaultCountry") ?? "GE";
        var languages = p?.StrList("enabledLanguages").Where(c => !string.IsNullOrWhiteSpace(c)).ToList() ?? [];
        // Retail is true only when viewSettings sets both dishesAreProducts and inventory to true;
        // a missing flag counts as false.
        var retail = p?["viewSettings"] is JsonObject v && v.BoolN("dishesAreProducts") == true && v.BoolN("inventory") == true;
        var bal = BusinessEnv.ParseObject(balanceRaw);
        var balances = new Dictionary<string, double>();
        if (bal?["balances"] is JsonObject bm)
            foreach (var (cur, node) in bm) if (Wire.Dbl(node) is { } amt) balances[cur] = amt;
        // Example: a profile with EUR and a balance without defaultCurrency gives EUR.
        var balanceCurrency = bal?.Str("defaultCurrency") ?? currency;
        return new AccountInfo(email, name, role, balanceCurrency, country, plan, balances, languages, retail);
    }

    /// <summary>
    /// Ссылка на страницу подписки в портале: тариф и свежий токен — параметрами запроса.
    /// </summary>
    public async Task<string> SubscriptionUrlAsync(string locale, string? plan = null, CancellationToken ct = default)
    {
        string? token = null;
        // A failed token lookup leaves token null, so the link is built without idToken.
        try { token = await env.Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { }
        var qs = new List<string>();
        if (plan is not null) qs.Add("plan=" + plan);
        if (token is not null) qs.Add("idToken=" + Uri.EscapeDataString(token));
        // Example: locale en, plan basic and no token give AdminWebBase +
        // "/en/subscription?plan=basic".
        return env.Brand.AdminWebBase + "/" + locale + "/subscription" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
    }
}
