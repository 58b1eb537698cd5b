using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Business.Common;
using Garvora.Business.Data;

namespace Garvora.Business.Account;

/// <summary>
/// Кэш-первый загрузчик информации об аккаунте: email/имя/роль — из локальной
/// сессии владельца без сети; тариф и подписка — карточка
/// <c>userprofile.json</c>; баланс — кошелёк <c>profile/balance.json</c>.
/// Карточка отсутствует у нового владельца — пусто, не ошибка. Сеть — дополнительно;
/// сбой сети даёт кэш без зачёркивания.
/// </summary>
public sealed class AccountRepository
{
    private readonly BusinessEnv env;

    public AccountRepository(BusinessEnv env)
    {
        this.env = env;
    }

    /// <summary>
    /// Читает кэшированный снимок владельца и затем — свежие <c>userprofile</c> и
    /// <c>balance</c> из облака. Сбой облака после кэша отдаётся плашкой
    /// <see cref="Data.Snapshot{T}.ReadFailure"/>, данные остаются.
    /// </summary>
    public async Task LoadAsync(Action<Snapshot<AccountInfo>> emit, CancellationToken ct = default)
    {
        var sub = await env.OwnerIdAsync(ct).ConfigureAwait(false);
        // Session fields are best-effort. A failed read leaves name and role null, while email
        // falls back to an empty string.
        var email = await Safe(() => env.Sessions.CurrentEmailAsync(ct)).ConfigureAwait(false) ?? "";
        var name = await Safe(() => env.Sessions.CurrentNameAsync(ct)).ConfigureAwait(false);
        var role = await Safe(() => env.Sessions.CurrentRoleAsync(ct)).ConfigureAwait(false);

        const string folder = "profile";
        var key = $"users/{sub}/userprofile.json";
        var balanceKey = $"users/{sub}/{folder}/balance.json";

        // Both cached texts are read before any network call, so the failure branch below can
        // rebuild the same cached view.
        var stale = env.Storage.PeekText(env.DataBucket, key);
        var staleBalance = env.Storage.PeekText(env.DataBucket, balanceKey);
        // A cached snapshot is emitted only when the profile card is cached. A cached balance on
        // its own emits nothing.
        if (stale != null)
        {
            emit(new Snapshot<AccountInfo>(Build(email, name, role, stale, staleBalance), ReadSource.Cache));
        }

        try
        {
            // A failed profile read skips the balance and lands in the outer catch. Cancellation
            // is never caught here and emits no snapshot.
            var profile = await env.ReadOrNullAsync(key, ct).ConfigureAwait(false);
            string? balance;
            try
            {
                balance = await env.ReadOrNullAsync(balanceKey, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Баланс — незначительная карточка: её сбой не валит экран, остаётся кэш.
                balance = staleBalance;
            }

            emit(new Snapshot<AccountInfo>(Build(email, name, role, profile, balance), ReadSource.Network));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This is emitted even when nothing was cached, in which case Build falls back to
            // free, USD and GE.
            emit(new Snapshot<AccountInfo>(
                Build(email, name, role, stale, staleBalance),
                ReadSource.Cache,
                Garvora.Core.Storage.StorageReadFailures.Classify(ex)));
        }
    }

    /// <summary>
    /// Cancellation still propagates; only other session failures become null.
    /// </summary>
    private static async Task<string?> Safe(Func<Task<string?>> f)
    {
        try
        {
            return await f().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null; // сессия недоступна — поля ещё пусты, не ошибка
        }
    }

    internal static AccountInfo Build(string email, string? name, string? role,
                                      string? profileRaw, string? balanceRaw)
    {
        var p = BusinessEnv.ParseObject(profileRaw);
        var subscription = p?.Str("subscription") ?? "free";
        var currency = p?.Str("defaultCurrency") ?? "USD";
        var country = p?.Str("defaultCountry") ?? "GE";
        var languages = p?.StrList("enabledLanguages").Where(c => !string.IsNullOrWhiteSpace(c)).ToList()
                        ?? new List<string>();
        var view = p?["viewSettings"] as JsonObject;
        // This is true only when dishesAreProducts is true and inventory is explicitly false. A
        // missing inventory flag gives false.
        var viewDishes = view?.BoolN("dishesAreProducts") == true && view.BoolN("inventory") is false;

        var balance = BusinessEnv.ParseObject(balanceRaw);
        var balances = new Dictionary<string, double>();
        if (balance?["balances"] is JsonObject bj)
        {
            foreach (var (key, node) in bj)
            {
                // Entries for which Wire.Dbl gives null are skipped rather than stored.
                if (Wire.Dbl(node) is { } v)
                {
                    balances[key] = v;
                }
            }
        }

        // The wallet's currency wins, then the profile's, then USD.
        var balanceCurrency = balance?.Str("defaultCurrency") ?? currency;
        return new AccountInfo(email, name, role, balanceCurrency, country, subscription, balances,
                               languages, viewDishes);
    }

    /// <summary>
    /// Подписной URL для экрана тарифа. Без <c>idToken</c> редактор выбранного
    /// языка не подхватит сохранённую ссылку и отправит на вход.
    /// </summary>
    public async Task<string> SubscriptionUrlAsync(string locale, string? plan = null, CancellationToken ct = default)
    {
        string? token = null;
        try
        {
            token = await env.Sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // без токена ссылка всё равно открывается
        }

        var q = new List<string>();
        if (plan != null)
        {
            q.Add("plan=" + plan);
        }

        if (token != null)
        {
            q.Add("idToken=" + Uri.EscapeDataString(token));
        }

        // With locale "en", plan "basic" and a token, this gives
        // .../en/subscription?plan=basic&idToken=<escaped token>. With neither plan nor token, no
        // "?" is added.
        return env.Brand.AdminWebBase + "/" + locale + "/subscription" +
               (q.Count > 0 ? "?" + string.Join("&", q) : "");
    }
}
