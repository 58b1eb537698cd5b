/*
 * Maps the account-deletion string keys to text. Each key name appears three times: as a literal
 * in AllKeys, as a Keys constant whose value is its own name, and in a static member that reads it
 * through Table. Plain members call Table.Get on every read and cache nothing, while members that
 * take arguments pass named pairs to Table.Format. The module initializer registers Table with
 * GarvoraStrings, so AccountDeletionSection needs no setup step; it re-renders on
 * GarvoraLanguage.Changed and reads these members again. Table's second argument spells out this
 * class's full name as a literal, so moving or renaming the class leaves it unchanged.
 */
namespace Garvora.Auth.UI.Strings;

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

/// <summary>Account deletion flow (<see cref="Account.AccountDeletionFlow"/>).</summary>
public static class AccountDeletionStrings
{
    /// <summary>String table <c>account-deletion</c>.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(AccountDeletionStrings).Assembly,
        "Garvora.Auth.UI.Strings.AccountDeletionStrings", "account-deletion");

    /// <summary>Keys in table order (bundle coverage, discovery).</summary>
    public static readonly string[] AllKeys = new[]
    {
        "Title", "DeleteCompany", "CompanyWarn", "MoneyAny", "Retention", "Export", "Irreversible",
        "ConfirmCompany", "DeleteLogin", "LoginWarn", "Reauth", "Password", "OtherWay", "OtherWayAction",
        "DeviceTitle", "DeviceWarn", "Employer", "Accepted", "InProgress", "Stalled", "Completed", "StatusId", "Expected",
        "RefundPending", "RefundCompleted", "RefundFailed", "SignedOut",
        "CheckStatus", "StatusUnavailable", "Retry", "Cancel", "Close", "WrongAccount", "BadCredentials",
        "ErrOffline", "ErrRateLimited", "ErrReauthRequired", "ErrConflict", "ErrScopeForbidden", "ErrPartnerLastAdmin", "ErrUnknown",
        "Submitting", "Immediate", "ReauthCode",
        "ErrProtectedAccount", "ErrShowcaseLocked", "ErrIdentityOwnsAccount", "ErrDisconnectDevice", "ErrAccountDeleted",
        "ErrAckChanged", "ErrServiceUnavailable",
    };

    /// <summary>
    /// The module initializer runs when this assembly loads, so the table is registered with
    /// GarvoraStrings before any caller reads a key. No explicit setup call is needed, and none
    /// should be added.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);

    /// <summary>String keys.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant's value is its own identifier, and the constants run in the same order as
        /// AllKeys. AllKeys repeats the strings as literals rather than naming these constants, so
        /// a key added, renamed or removed here must be changed there too, and in its member below.
        /// </summary>
        public const string Title = "Title";
        public const string DeleteCompany = "DeleteCompany";
        public const string CompanyWarn = "CompanyWarn";
        public const string MoneyAny = "MoneyAny";
        public const string Retention = "Retention";
        public const string Export = "Export";
        public const string Irreversible = "Irreversible";
        public const string ConfirmCompany = "ConfirmCompany";
        public const string DeleteLogin = "DeleteLogin";
        public const string LoginWarn = "LoginWarn";
        public const string Reauth = "Reauth";
        public const string Password = "Password";
        public const string OtherWay = "OtherWay";
        public const string OtherWayAction = "OtherWayAction";
        public const string DeviceTitle = "DeviceTitle";
        /// <summary>
        /// DeviceWarn is read through Table.Format rather than Table.Get; the key itself carries no
        /// sign of that, only its member below does.
        /// </summary>
        public const string DeviceWarn = "DeviceWarn";
        public const string Employer = "Employer";
        public const string Accepted = "Accepted";
        public const string InProgress = "InProgress";
        public const string Stalled = "Stalled";
        public const string Completed = "Completed";
        public const string StatusId = "StatusId";
        public const string Expected = "Expected";
        public const string RefundPending = "RefundPending";
        public const string RefundCompleted = "RefundCompleted";
        public const string RefundFailed = "RefundFailed";
        public const string SignedOut = "SignedOut";
        public const string CheckStatus = "CheckStatus";
        public const string StatusUnavailable = "StatusUnavailable";
        public const string Retry = "Retry";
        public const string Cancel = "Cancel";
        public const string Close = "Close";
        public const string WrongAccount = "WrongAccount";
        public const string BadCredentials = "BadCredentials";
        /// <summary>
        /// The Err keys are not contiguous. A second run starts at ErrProtectedAccount after
        /// Submitting, Immediate and ReauthCode, matching the same split in AllKeys.
        /// </summary>
        public const string ErrOffline = "ErrOffline";
        public const string ErrRateLimited = "ErrRateLimited";
        public const string ErrReauthRequired = "ErrReauthRequired";
        public const string ErrConflict = "ErrConflict";
        public const string ErrScopeForbidden = "ErrScopeForbidden";
        public const string ErrPartnerLastAdmin = "ErrPartnerLastAdmin";
        public const string ErrUnknown = "ErrUnknown";
        public const string Submitting = "Submitting";
        public const string Immediate = "Immediate";
        public const string ReauthCode = "ReauthCode";
        public const string ErrProtectedAccount = "ErrProtectedAccount";
        public const string ErrShowcaseLocked = "ErrShowcaseLocked";
        public const string ErrIdentityOwnsAccount = "ErrIdentityOwnsAccount";
        public const string ErrDisconnectDevice = "ErrDisconnectDevice";
        public const string ErrAccountDeleted = "ErrAccountDeleted";
        public const string ErrAckChanged = "ErrAckChanged";
        /// <summary>
        /// This is the last key, and AllKeys ends on the same literal, which gives a quick check
        /// that the two lists still line up after an edit.
        /// </summary>
        public const string ErrServiceUnavailable = "ErrServiceUnavailable";
    }

    /// <summary>
    /// AccountDeletionSection writes this into its card heading on every Render, so a language
    /// change shows there once Render runs again.
    /// </summary>
    public static string Title => Table.Get(Keys.Title);
    public static string DeleteCompany => Table.Get(Keys.DeleteCompany);
    /// <summary>
    /// AccountDeletionSection shows this as the hint when the account kind is Owner and the flow
    /// has no accepted record.
    /// </summary>
    public static string CompanyWarn => Table.Get(Keys.CompanyWarn);
    public static string MoneyAny => Table.Get(Keys.MoneyAny);
    public static string Retention => Table.Get(Keys.Retention);
    public static string Export => Table.Get(Keys.Export);
    public static string Irreversible => Table.Get(Keys.Irreversible);
    public static string ConfirmCompany => Table.Get(Keys.ConfirmCompany);
    public static string DeleteLogin => Table.Get(Keys.DeleteLogin);
    /// <summary>
    /// Shown instead of CompanyWarn when the account kind is Staff and no accepted record exists.
    /// </summary>
    public static string LoginWarn => Table.Get(Keys.LoginWarn);
    public static string Reauth => Table.Get(Keys.Reauth);
    public static string Password => Table.Get(Keys.Password);
    public static string OtherWay => Table.Get(Keys.OtherWay);
    public static string OtherWayAction => Table.Get(Keys.OtherWayAction);
    public static string DeviceTitle => Table.Get(Keys.DeviceTitle);
    /// <summary>Names who owns the company.</summary>
    public static string DeviceWarn(object owner) => Table.Format(Keys.DeviceWarn, ("owner", owner));
    /// <summary>
    /// AccountDeletionSection passes this text as the owner argument of DeviceWarn for any kind
    /// other than Owner or Staff, so that hint is built from two lookups in the same table.
    /// </summary>
    public static string Employer => Table.Get(Keys.Employer);
    /// <summary>
    /// This replaces the kind-specific warning whenever the flow reports an accepted record,
    /// whatever the kind. It is also set when no kind is known, though the section is then
    /// collapsed.
    /// </summary>
    public static string Accepted => Table.Get(Keys.Accepted);
    public static string InProgress => Table.Get(Keys.InProgress);
    public static string Stalled => Table.Get(Keys.Stalled);
    public static string Completed => Table.Get(Keys.Completed);
    /// <summary>
    /// Passes the value under the placeholder name id, so StatusId(42) calls Table.Format with the
    /// pair ("id", 42). The parameter is object, so any value reaches Format as given.
    /// </summary>
    public static string StatusId(object id) => Table.Format(Keys.StatusId, ("id", id));
    public static string Expected(object time) => Table.Format(Keys.Expected, ("time", time));
    public static string RefundPending => Table.Get(Keys.RefundPending);
    public static string RefundCompleted => Table.Get(Keys.RefundCompleted);
    public static string RefundFailed => Table.Get(Keys.RefundFailed);
    public static string SignedOut => Table.Get(Keys.SignedOut);
    /// <summary>
    /// Labels the section's button in the accepted state, where the button's automation id is set
    /// to account_delete_refresh.
    /// </summary>
    public static string CheckStatus => Table.Get(Keys.CheckStatus);
    public static string StatusUnavailable => Table.Get(Keys.StatusUnavailable);
    public static string Retry => Table.Get(Keys.Retry);
    public static string Cancel => Table.Get(Keys.Cancel);
    public static string Close => Table.Get(Keys.Close);
    public static string WrongAccount => Table.Get(Keys.WrongAccount);
    public static string BadCredentials => Table.Get(Keys.BadCredentials);
    public static string ErrOffline => Table.Get(Keys.ErrOffline);
    public static string ErrRateLimited => Table.Get(Keys.ErrRateLimited);
    public static string ErrReauthRequired => Table.Get(Keys.ErrReauthRequired);
    public static string ErrConflict => Table.Get(Keys.ErrConflict);
    public static string ErrScopeForbidden => Table.Get(Keys.ErrScopeForbidden);
    public static string ErrPartnerLastAdmin => Table.Get(Keys.ErrPartnerLastAdmin);
    public static string ErrUnknown => Table.Get(Keys.ErrUnknown);
    public static string Submitting => Table.Get(Keys.Submitting);
    public static string Immediate => Table.Get(Keys.Immediate);
    public static string ReauthCode => Table.Get(Keys.ReauthCode);
    public static string ErrProtectedAccount => Table.Get(Keys.ErrProtectedAccount);
    public static string ErrShowcaseLocked => Table.Get(Keys.ErrShowcaseLocked);
    public static string ErrIdentityOwnsAccount => Table.Get(Keys.ErrIdentityOwnsAccount);
    public static string ErrDisconnectDevice => Table.Get(Keys.ErrDisconnectDevice);
    public static string ErrAccountDeleted => Table.Get(Keys.ErrAccountDeleted);
    public static string ErrAckChanged => Table.Get(Keys.ErrAckChanged);
    /// <summary>
    /// Like every plain member here, this calls Table.Get on each access. Holding the returned
    /// string keeps whatever Table.Get returned at that moment.
    /// </summary>
    public static string ErrServiceUnavailable => Table.Get(Keys.ErrServiceUnavailable);
}
