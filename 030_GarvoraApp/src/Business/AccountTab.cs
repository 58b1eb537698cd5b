/*
 * Shows the signed-in account in a tab and opens its subscription page in the system browser.
 * Refresh reruns LoadAsync, which hands each loaded snapshot to the UI thread and lists name,
 * role, plan, one line per balance and the enabled languages.
 */
using System.Diagnostics;
using Garvora.Business.Account;
using Garvora.Business.Data;
using Garvora.Business.Voice;

namespace Garvora.App.Business;

/// <summary>The account tab: the account, plan and balances of <see cref="AccountRepository"/>, and its subscription
/// page opened in the browser.</summary>
internal sealed class AccountTab : TabPage
{
    private readonly AccountRepository _account;

    public AccountTab(BusinessEnv env, RepositoryVoiceHost voice)
    {
        _account = new AccountRepository(env);
        Action("Refresh", LoadAsync);
        Action("Plans and payment", async () =>
        {
            var url = await _account.SubscriptionUrlAsync(voice.Locale);
            // UseShellExecute lets the shell open the URL with the default browser instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        });
    }

    protected override Task LoadAsync() => _account.LoadAsync(s => Dispatcher.Invoke(() =>
    {
        var a = s.Value;
        Show([
            $"{a.Name} <{a.Email}>", $"Role: {a.Role}", $"Plan: {a.CurrentPlan ?? "free"}",
            .. a.Balances.Select(b => $"Balance {b.Key}: {b.Value:0.00}"),
            "Languages: " + string.Join(", ", a.EnabledLanguages),
        ], line => line);
    }));
}
