/*
 * Maps signup and account-deletion data (business type and group ids, label keys, limit keys,
 * server stage and error codes, wizard steps, deletion scopes and states) to the localized text
 * shown by the account screens. Most members are switch lookups that return null for an unknown
 * key, so the caller can hide that line or skip that option. Grouped builds on Label to drop
 * business types that have no text and to bucket the rest by group. The two Problem overloads
 * decide which message a signup or deletion failure shows. They work with ProblemRetryable and
 * ProblemOpensWebsite, which decide which follow-up action is offered.
 */
using Garvora.Auth.Account;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI.Account
{
    public static class AccountTexts
    {
        /// <summary>
        /// Wizard counter total. StepOf puts Company at 1, Account at 2 (3 while confirming a
        /// code), and Done at 4.
        /// </summary>
        public const int TotalSteps = 4;

        /// <summary>
        /// Matches the id exactly and case-sensitively; any id not listed, including null, gives
        /// null, and Label and Grouped treat that as "no text".
        /// </summary>
        public static string BusinessType(string? id) => id switch
        {
            "restaurant" => OwnerSignupStrings.TypeRestaurant,
            "cafe" => OwnerSignupStrings.TypeCafe,
            "bar" => OwnerSignupStrings.TypeBar,
            "fastfood" => OwnerSignupStrings.TypeFastfood,
            "canteen" => OwnerSignupStrings.TypeCanteen,
            "bakery" => OwnerSignupStrings.TypeBakery,
            "retail" => OwnerSignupStrings.TypeRetail,
            "ecommerce" => OwnerSignupStrings.TypeEcommerce,
            "pickup_point" => OwnerSignupStrings.TypePickupPoint,
            "hotel" => OwnerSignupStrings.TypeHotel,
            "beauty" => OwnerSignupStrings.TypeBeauty,
            "booking_services" => OwnerSignupStrings.TypeBookingServices,
            "clinic" => OwnerSignupStrings.TypeClinic,
            "auto_service" => OwnerSignupStrings.TypeAutoService,
            "professional_services" => OwnerSignupStrings.TypeProfessionalServices,
            "education" => OwnerSignupStrings.TypeEducation,
            _ => null,
        };

        /// <summary>
        /// Only the three group ids listed have text; any other group yields null.
        /// </summary>
        public static string? BusinessGroup(string? id) => id switch
        {
            "food" => OwnerSignupStrings.GroupFood,
            "trade" => OwnerSignupStrings.GroupTrade,
            "services" => OwnerSignupStrings.GroupServices,
            _ => null,
        };

        /// <summary>
        /// The slices cut off the prefixes (25 and 26 characters long), so
        /// "ownerSignup.businessType.cafe" looks up "cafe". A type key whose suffix is unknown
        /// falls back to fallbackId. A group key has no fallback. A null key, or one with neither
        /// prefix, uses fallbackId alone.
        /// </summary>
        public static string? Label(string? labelKey, string? fallbackId = null) =>
            labelKey?.StartsWith("ownerSignup.businessType.", StringComparison.Ordinal) == true
                ? BusinessType(labelKey[25..]) ?? BusinessType(fallbackId)
                : labelKey?.StartsWith("ownerSignup.businessGroup.", StringComparison.Ordinal) == true
                    ? BusinessGroup(labelKey[26..])
                    : BusinessType(fallbackId);

        /// <summary>
        /// Keeps groups in the order in which each first appears and keeps items in input order.
        /// For example, [A(food), B(trade), C(food)] gives [(food, [A, C]), (trade, [B])]. A group
        /// whose types all lack text never appears.
        /// </summary>
        public static IReadOnlyList<(string Group, IReadOnlyList<BusinessTypeChoice> Items)> Grouped(
            IReadOnlyList<BusinessTypeChoice> types)
        {
            // The list records first-seen group order, which the Dictionary does not promise to
            // keep.
            var order = new List<string>();
            var map = new Dictionary<string, List<BusinessTypeChoice>>(StringComparer.Ordinal);
            foreach (var t in types)
            {
                // Types that Label cannot name are dropped, so the picker never shows an option
                // without text.
                if (Label(t.LabelKey, t.Id) is null) continue;
                if (!map.TryGetValue(t.Group, out var list))
                {
                    map[t.Group] = list = new();
                    order.Add(t.Group);
                }
                list.Add(t);
            }
            return order.Select(g => (g, (IReadOnlyList<BusinessTypeChoice>)map[g])).ToList();
        }

        /// <summary>
        /// Returns null for a limit key not listed here, so that limit gets no line.
        /// </summary>
        public static string? Limit(string key, long value) => key switch
        {
            "locations" => OwnerSignupStrings.LimitLocations(value),
            "menuItems" => OwnerSignupStrings.LimitMenuItems(value),
            "devices" => OwnerSignupStrings.LimitDevices(value),
            _ => null,
        };

        /// <summary>
        /// Folds the server's creation stage names into three progress texts; null and any unknown
        /// stage count as the first stage.
        /// </summary>
        public static string CreatingStage(string? stage) => stage switch
        {
            "user_profile" or "location_canon" => OwnerSignupStrings.CreatingStage2,
            "account_state" or "projections" => OwnerSignupStrings.CreatingStage3,
            _ => OwnerSignupStrings.CreatingStage1,
        };

        /// <summary>
        /// Confirming a code counts as its own step, 3, so Done is shown as 4 of 4. Any step not
        /// listed returns null, and no counter is shown for it.
        /// </summary>
        public static string? StepOf(OwnerSignupStep step, bool confirmingCode = false) => step switch
        {
            OwnerSignupStep.Company =>
                OwnerSignupStrings.StepOf(1, TotalSteps),
            OwnerSignupStep.Account => OwnerSignupStrings.StepOf(confirmingCode ? 3 : 2, TotalSteps),
            OwnerSignupStep.Done => OwnerSignupStrings.StepOf(TotalSteps, TotalSteps),
            _ => null,
        };

        /// <summary>
        /// RegionInfo throws ArgumentException for a code it does not know, and then the raw code
        /// is shown. A blank DisplayName also falls back to the code.
        /// </summary>
        public static string CountryName(string iso)
        {
            try
            {
                var region = new System.Globalization.RegionInfo(iso);
                return string.IsNullOrWhiteSpace(region.DisplayName) ? iso : region.DisplayName;
            }
            catch (ArgumentException)
            {
                return iso;
            }
        }

        /// <summary>
        /// NameTooLong always reports a limit of 120. A missing Brand is passed to the
        /// cloud-mismatch text as an empty string.
        /// </summary>
        public static string? Problem(OwnerSignupProblem? p)
        {
            // A null problem means no message.
            if (p is null) return null;
            // Validation shows the unknown-business-type text when either the reason or the field
            // list names the business type, and the generic text otherwise. A Server problem is
            // split further by its code, and "timeout" shows the slow-creation text rather than an
            // error. SignInRequired borrows the deletion screen's re-auth text.
            return p.Kind switch
            {
                OwnerSignupProblemKind.RegistrationClosed => OwnerSignupStrings.ErrRegistrationClosed,
                OwnerSignupProblemKind.Offline => OwnerSignupStrings.Offline,
                OwnerSignupProblemKind.CountryRequired => OwnerSignupStrings.CountryHint,
                OwnerSignupProblemKind.NameRequired => OwnerSignupStrings.CompanyNameRequired,
                OwnerSignupProblemKind.NameTooLong => OwnerSignupStrings.CompanyNameTooLong(120),
                OwnerSignupProblemKind.BusinessTypeRequired => OwnerSignupStrings.BusinessType,
                OwnerSignupProblemKind.CloudMismatch => OwnerSignupStrings.ErrCloudMismatch(p.Brand ?? ""),
                OwnerSignupProblemKind.ManagedIdentity => OwnerSignupStrings.ErrManagedIdentity,
                OwnerSignupProblemKind.InputConflict => OwnerSignupStrings.ErrInputConflict,
                OwnerSignupProblemKind.IdempotencyConflict => OwnerSignupStrings.ErrIdempotencyConflict,
                OwnerSignupProblemKind.Validation =>
                    p.Reason == "business_type_unknown" || p.Fields?.Contains("businessType") == true
                        ? OwnerSignupStrings.ErrBusinessTypeUnknown
                        : OwnerSignupStrings.ErrUnknown,
                OwnerSignupProblemKind.SignInRequired => AccountDeletionStrings.ErrReauthRequired,
                OwnerSignupProblemKind.OptionsUnavailable => OwnerSignupStrings.Offline,
                OwnerSignupProblemKind.Server => p.Code switch
                {
                    "rate_limited" => OwnerSignupStrings.ErrRateLimited,
                    "storage_unavailable" or "dependency_unavailable" =>
                        OwnerSignupStrings.ErrServiceUnavailable,
                    "timeout" => OwnerSignupStrings.CreatingSlow,
                    _ => OwnerSignupStrings.ErrUnknown,
                },
                _ => OwnerSignupStrings.ErrUnknown,
            };
        }

        /// <summary>
        /// Offline and OptionsUnavailable count as retryable even when the problem's own Retryable
        /// flag is false.
        /// </summary>
        public static bool ProblemRetryable(OwnerSignupProblem? p) =>
            p is not null && (p.Retryable || p.Kind == OwnerSignupProblemKind.Offline ||
                              p.Kind == OwnerSignupProblemKind.OptionsUnavailable);

        /// <summary>
        /// Only RegistrationClosed sends the user to the website (see WebsiteRegisterUrl).
        /// </summary>
        public static bool ProblemOpensWebsite(OwnerSignupProblem? p) =>
            p is not null && p.Kind == OwnerSignupProblemKind.RegistrationClosed;

        /// <summary>
        /// Every kind other than Owner and Staff is treated as a device.
        /// </summary>
        public static string EntryTitle(AccountKind kind) => kind switch
        {
            AccountKind.Owner => AccountDeletionStrings.DeleteCompany,
            AccountKind.Staff => AccountDeletionStrings.DeleteLogin,
            _ => AccountDeletionStrings.DeviceTitle,
        };

        /// <summary>
        /// Automation ids that match EntryTitle case for case; any kind other than Owner and Staff
        /// gets the device-disconnect id.
        /// </summary>
        public static string EntryId(AccountKind kind) => kind switch
        {
            AccountKind.Owner => "account.deleteCompany",
            AccountKind.Staff => "account.deleteLogin",
            _ => "account.disconnectDevice",
        };

        /// <summary>
        /// An owned account lists four consequences and every other scope lists two; the
        /// irreversible warning comes last in both.
        /// </summary>
        public static IReadOnlyList<string> Consequences(DeletionScope scope) => scope switch
        {
            DeletionScope.OwnedAccount => new[]
            {
                AccountDeletionStrings.CompanyWarn, AccountDeletionStrings.MoneyAny,
                AccountDeletionStrings.Retention, AccountDeletionStrings.Irreversible,
            },
            _ => new[] { AccountDeletionStrings.LoginWarn, AccountDeletionStrings.Irreversible },
        };

        /// <summary>
        /// Any scope other than OwnedAccount reuses the delete-login text as its title.
        /// </summary>
        public static string ConfirmTitle(DeletionScope scope) => scope switch
        {
            DeletionScope.OwnedAccount => AccountDeletionStrings.ConfirmCompany,
            _ => AccountDeletionStrings.DeleteLogin,
        };

        /// <summary>
        /// Any state not listed falls to the Completed text.
        /// </summary>
        public static string? State(DeletionState state) => state switch
        {
            DeletionState.Accepted => AccountDeletionStrings.Accepted,
            DeletionState.InProgress => AccountDeletionStrings.InProgress,
            DeletionState.Stalled => AccountDeletionStrings.Stalled,
            _ => AccountDeletionStrings.Completed,
        };

        /// <summary>
        /// Null or an unknown refund status gives null, so no refund line is shown.
        /// </summary>
        public static string? Refund(string? refundStatus) => refundStatus switch
        {
            "pending" => AccountDeletionStrings.RefundPending,
            "completed" => AccountDeletionStrings.RefundCompleted,
            "failed" => AccountDeletionStrings.RefundFailed,
            _ => null,
        };

        /// <summary>
        /// Switches on the problem's runtime type. BadCode and BadCredentials share one message.
        /// Server problems go by code: "scope_forbidden" is refined by Reason, and "auth_required"
        /// has its own text only when Reason is "account_deleted". Any other code, and any other
        /// problem type, shows the generic error.
        /// </summary>
        public static string? Problem(DeletionProblem? p) => p switch
        {
            null => null,
            DeletionProblem.Reauth r => r.Problem switch
            {
                ReauthProblem.BadCode => AccountDeletionStrings.BadCredentials,
                ReauthProblem.BadCredentials => AccountDeletionStrings.BadCredentials,
                ReauthProblem.WrongAccount => AccountDeletionStrings.WrongAccount,
                ReauthProblem.TooManyAttempts => AccountDeletionStrings.ErrRateLimited,
                ReauthProblem.Network => AccountDeletionStrings.ErrOffline,
                ReauthProblem.OtherMethod => AccountDeletionStrings.OtherWay,
                _ => AccountDeletionStrings.ErrUnknown,
            },
            DeletionProblem.StatusUnavailable => AccountDeletionStrings.StatusUnavailable,
            DeletionProblem.Server s => s.Code switch
            {
                "offline" => AccountDeletionStrings.ErrOffline,
                "rate_limited" => AccountDeletionStrings.ErrRateLimited,
                "reauth_required" => AccountDeletionStrings.ErrReauthRequired,
                "idempotency_conflict" => AccountDeletionStrings.ErrConflict,
                "validation_failed" => AccountDeletionStrings.ErrAckChanged,
                "storage_unavailable" or "dependency_unavailable" => AccountDeletionStrings.ErrServiceUnavailable,
                "scope_forbidden" => s.Reason switch
                {
                    "protected_account" => AccountDeletionStrings.ErrProtectedAccount,
                    "showcase_locked" => AccountDeletionStrings.ErrShowcaseLocked,
                    "identity_owns_account" => AccountDeletionStrings.ErrIdentityOwnsAccount,
                    "partner_last_admin" => AccountDeletionStrings.ErrPartnerLastAdmin,
                    _ => AccountDeletionStrings.ErrScopeForbidden,
                },
                "auth_required" when s.Reason == "account_deleted" => AccountDeletionStrings.ErrAccountDeleted,
                _ => AccountDeletionStrings.ErrUnknown,
            },
            _ => AccountDeletionStrings.ErrUnknown,
        };

        public static string Expected(DateTimeOffset at, System.Globalization.CultureInfo? culture = null)
        {
            // Converts to the machine's local time zone before formatting.
            var local = at.ToLocalTime();
            // "g" is the culture's short date plus short time pattern; without a culture argument,
            // the current culture is used.
            return AccountDeletionStrings.Expected(local.ToString("g", culture ?? System.Globalization.CultureInfo.CurrentCulture));
        }
    }
}
