namespace Garvora.Auth.UI.Account;

/// <summary>
/// The automation ids the account deletion screens put on their controls and
/// the command ids they use, kept in one place so the screens and the tests
/// that drive them cannot drift apart.
/// </summary>
public static class AccountDeletionIds
{
    // ── own screen: the top-level Delete page ─────────────────
    public const string Section = "account_delete_section";
    public const string Sheet = "account_delete_screen";
    public const string Export = "account_delete_export";

    // ── confirmation step ──────────────────────────────────────
    public const string Confirm = "account_delete_confirm";
    public const string Cancel = "account_delete_cancel";
    /// <summary>
    /// The name uses account_ without delete_, so it does not match the account_delete_ prefix.
    /// </summary>
    public const string DeviceDisconnect = "account_device_disconnect";

    // ── reauthentication step ──────────────────────────────────
    public const string ReauthPassword = "account_reauth_password";
    /// <summary>
    /// Shares the account_reauth_ prefix with the other reauthentication ids rather than
    /// account_delete_.
    /// </summary>
    public const string ReauthCode = "account_reauth_code";
    public const string ReauthSubmit = "account_reauth_submit";
    public const string ReauthOtherWay = "account_reauth_other_way";

    // ── submitting ─────────────────────────────────────────────
    public const string Submitting = "account_delete_submitting";

    // ── status step ────────────────────────────────────────────
    public const string Status = "account_delete_status";
    public const string StatusId = "account_delete_id";
    public const string StatusRefresh = "account_delete_refresh";
    public const string StatusClose = "account_delete_status_close";

    // ── retryable actions and problems ─────────────────────────
    public const string Retry = "account_delete_retry";
    public const string Problem = "account_delete_problem";

    // ── command ids ────────────────────────────────────────────
    public const string DeleteCompany = "account.deleteCompany";
    /// <summary>
    /// Command ids are dotted, unlike the automation ids above. Any handler or test that matches an
    /// old string breaks if a value changes.
    /// </summary>
    public const string DeleteLogin = "account.deleteLogin";
    public const string DisconnectDevice = "account.disconnectDevice";
}
